using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A read-only view of the settings: a root key's stored value, else the configuration value of the
/// same name.
/// </summary>
public interface IGlobalAppSettingsSnapshot
{
    JToken? GetValue(string rootKey);
}

/// <summary>
/// Changes settings of one scope in memory; only CommitAsync writes them.
/// </summary>
public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    void Set(string rootKey, JToken? value);

    void Delete(string rootKey);

    IEnumerable<string> GetAllRootKeys();

    Task CommitAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Settings are JSON values under root keys, kept per scope in the settings table.
/// </summary>
public class GlobalAppSettings(Database database, IConfiguration configuration, IUserAccessor userAccessor)
{
    /// <summary>
    /// The global scope, under multitenancy with the current tenant's scope over it.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot()
    {
        var values = Load([SettingsScope.Global]);
        if (TenantScope(new Snapshot(values, configuration)) is { } tenantScope)
            foreach (var (key, value) in Load([tenantScope]))
                values[key] = value;
        return new Snapshot(values, configuration);
    }

    /// <summary>
    /// The global scope with the given scopes over it, the last one first; the configuration is the
    /// fallback unless ignored.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(SettingsScope[]? additionalScopes, bool ignoreConfiguration)
    {
        return new Snapshot(Load([SettingsScope.Global, .. additionalScopes ?? []]), ignoreConfiguration ? null : configuration);
    }

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken)
    {
        return GetUpdaterAsync([SettingsScope.Global], cancellationToken);
    }

    /// <summary>
    /// An updater for the current tenant's scope under multitenancy, else for the global scope.
    /// </summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken)
    {
        return GetUpdaterAsync([TenantScope(GetSnapshotForGlobalScope(null, false)) ?? SettingsScope.Global], cancellationToken);
    }

    /// <summary>
    /// The updater reads the given scopes and writes to the last of them.
    /// </summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var target = scopes[^1];
        var stored = Load([target]);
        var values = Load(scopes[..^1]);
        foreach (var (key, value) in stored)
            values[key] = value;
        return Task.FromResult<IGlobalAppSettingsUpdater>(new Updater(database, target, stored.Keys, new Snapshot(values, configuration)));
    }

    private SettingsScope? TenantScope(IGlobalAppSettingsSnapshot global)
    {
        return userAccessor.User is { } user && global.MultitenancyEnabled() ? SettingsScopes.User(user.UserId) : null;
    }

    private Dictionary<string, JToken> Load(SettingsScope[] scopes)
    {
        var values = new Dictionary<string, JToken>();
        using var connection = database.Open();
        foreach (var scope in scopes)
        {
            using var command = Database.CreateCommand(connection, "SELECT key, value FROM settings WHERE scope = $scope", ("$scope", scope.ToString()));
            using var reader = command.ExecuteReader();
            while (reader.Read())
                values[reader.GetString(0)] = JToken.Parse(reader.GetString(1));
        }
        return values;
    }

    private class Snapshot(IReadOnlyDictionary<string, JToken> values, IConfiguration? configuration) : IGlobalAppSettingsSnapshot
    {
        public JToken? GetValue(string rootKey)
        {
            return values.TryGetValue(rootKey, out var value) ? value
                : configuration == null ? null : FromConfiguration(configuration.GetSection(rootKey));
        }

        private static JToken? FromConfiguration(IConfigurationSection section)
        {
            var children = section.GetChildren().ToArray();
            if (children.Length == 0)
                return section.Value == null ? null : new JValue(section.Value);
            return new JObject(children.Select(child => new JProperty(child.Key, FromConfiguration(child))));
        }
    }

    private class Updater(Database database, SettingsScope scope, IEnumerable<string> storedKeys, IGlobalAppSettingsSnapshot current) : IGlobalAppSettingsUpdater
    {
        // A null value marks a deleted key.
        private readonly Dictionary<string, JToken?> _changes = new();
        private bool _disposed;

        public JToken? GetValue(string rootKey) => _changes.TryGetValue(rootKey, out var value) ? value : current.GetValue(rootKey);

        public void Set(string rootKey, JToken? value) => _changes[rootKey] = value ?? JValue.CreateNull();

        public void Delete(string rootKey) => _changes[rootKey] = null;

        public IEnumerable<string> GetAllRootKeys()
        {
            return storedKeys.Concat(_changes.Keys).Distinct().Where(key => !_changes.TryGetValue(key, out var value) || value != null).ToArray();
        }

        public async Task CommitAsync(CancellationToken cancellationToken)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            await using var connection = database.Open();
            await using var transaction = connection.BeginTransaction();
            foreach (var (key, value) in _changes)
            {
                await using var command = value == null
                    ? Database.CreateCommand(connection, "DELETE FROM settings WHERE scope = $scope AND key = $key", ("$scope", scope.ToString()), ("$key", key))
                    : Database.CreateCommand(connection, "INSERT OR REPLACE INTO settings (scope, key, value) VALUES ($scope, $key, $value)",
                        ("$scope", scope.ToString()), ("$key", key), ("$value", value.ToString(Formatting.None)));
                command.Transaction = transaction;
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        public void Dispose() => _disposed = true;
    }
}
