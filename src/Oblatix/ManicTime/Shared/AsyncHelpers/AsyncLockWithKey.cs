/*
 * Serializes async work per string key, with keys compared ordinally, case-insensitively if
 * requested, and one SemaphoreSlim per key kept in a shared map. Each caller registers on the
 * key's entry under a monitor, waits on its semaphore, and gets back a disposable that releases
 * it.
 */
using System.Reactive.Disposables;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One holder per key at a time; other callers for the same key wait their turn.
/// </summary>
public class AsyncLockWithKey(bool ignoreCase)
{
    private readonly Dictionary<string, Entry> _entries = new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken) => LockAsync(key, Timeout.InfiniteTimeSpan, cancellationToken);

    /// <summary>
    /// Throws TimeoutException when the lock is not had within the timeout.
    /// </summary>
    public async Task<IDisposable> LockAsync(string key, TimeSpan timeout, CancellationToken cancellationToken)
    {
        Entry? entry;
        lock (_entries)
        {
            if (!_entries.TryGetValue(key, out entry))
                _entries[key] = entry = new Entry();
            // The count rises before waiting, so the entry cannot be removed while a caller is
            // still queued on it.
            entry.Users++;
        }

        try
        {
            if (!await entry.Semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
                throw new TimeoutException($"The lock for {key} was not had within {timeout}.");
        }
        catch
        {
            // A timeout or cancellation never acquired the semaphore, so only the count is
            // dropped.
            Leave(key, entry, false);
            throw;
        }

        return Disposable.Create(() => Leave(key, entry, true));
    }

    private void Leave(string key, Entry entry, bool held)
    {
        lock (_entries)
        {
            if (held)
                entry.Semaphore.Release();
            // The last caller removes the entry; a later call creates a new one.
            if (--entry.Users == 0)
                _entries.Remove(key);
        }
    }

    private sealed class Entry
    {
        public readonly SemaphoreSlim Semaphore = new(1, 1);
        public int Users;
    }
}
