using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

/// <summary>
/// One updater per timeline at a time.
/// </summary>
public class TimelineLockService
{
    private readonly AsyncLockWithKey _lock = new(false);

    public Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
    {
        return _lock.LockAsync(timelineKey, timeout, cancellationToken);
    }
}
