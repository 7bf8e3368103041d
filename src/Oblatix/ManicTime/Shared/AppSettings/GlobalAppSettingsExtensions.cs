/*
 * Typed readers and writers over settings snapshots and updaters, one per root key. Reads convert
 * the key's JSON token with ToObject and fall back to a default when the key is absent or holds
 * JSON null. Writes serialize with JToken.FromObject and reach the database only when the
 * updater's CommitAsync runs. Read-modify-write helpers read through the updater, so they see
 * changes made earlier and not yet committed.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Each reader reads one root key.
/// </summary>
public static class GlobalAppSettingsExtensions
{
    /// <summary>
    /// The struct constraint makes the result a real nullable, so Get&lt;bool&gt; returns null
    /// rather than false for a missing or JSON-null key.
    /// </summary>
    public static T? Get<T>(this IGlobalAppSettingsSnapshot snapshot, string rootKey) where T : struct
    {
        return snapshot.GetValue(rootKey) is { Type: not JTokenType.Null } value ? value.ToObject<T>() : null;
    }

    /// <summary>
    /// "data" is used when the snapshot has no DataDir value.
    /// </summary>
    public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) => Read<string>(snapshot, "DataDir") ?? "data";

    public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot) => Read<string>(snapshot, "AuthenticationType") ?? "ManicTime";

    /// <summary>
    /// A missing key or a JSON null counts as disabled.
    /// </summary>
    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("Multitenancy") ?? false;

    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot)
    {
        // Without a stored value, screenshots are off, with no folder, days or size limits, and
        // are kept synchronized with settings.
        return Read<ScreenshotsSettings>(snapshot, "Screenshots") ?? new ScreenshotsSettings(false, null, null, null, true);
    }

    public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings settings)
    {
        updater.Set("Screenshots", JToken.FromObject(settings));
    }

    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool enabled)
    {
        // Rewrites the whole object with only Enabled changed; with nothing stored, enabling
        // stores (true, null, null, null, true).
        updater.SetScreenshotsSettings(updater.GetScreenshotsSettings() with { Enabled = enabled });
    }

    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) => Read<DeploymentFileDto>(snapshot, "DeploymentContent");

    public static JToken? GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.GetValue("ClientSettings");

    /// <summary>
    /// A null token gives null instead of throwing.
    /// </summary>
    public static ClientSettingsDto? DeserializeGlobal(this JToken? clientSettings) => clientSettings?.ToObject<ClientSettingsDto>();

    public static void SetClientSettings(this IGlobalAppSettingsUpdater updater, ClientSettingsDto clientSettings)
    {
        updater.Set("ClientSettings", JToken.FromObject(clientSettings));
    }

    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot)
    {
        // A missing key gives a new empty list.
        return Read<List<CustomWorkTime>>(snapshot, "WorkTimeCustomWorkTime") ?? [];
    }

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTimes)
    {
        updater.Set("WorkTimeCustomWorkTime", JToken.FromObject(customWorkTimes));
    }

    /// <summary>
    /// Drops the e-mail report entries that belong to the user or whose ValidUntil has passed.
    /// </summary>
    public static void CollectUserEmailReportGarbage(this IGlobalAppSettingsUpdater updater, int userId, ILogger logger, TimeProvider timeProvider)
    {
        // Only an array value is cleaned; a missing key or any other token type leaves the
        // settings untouched.
        if (updater.GetValue("EmailReports") is not JArray reports)
            return;

        var now = timeProvider.GetUtcNow();
        // An entry lacking UserId or ValidUntil casts to null there, and that comparison is false,
        // so such an entry is dropped only if the other test matches.
        var garbage = reports.Where(report => (int?)report["UserId"] == userId || (DateTimeOffset?)report["ValidUntil"] < now).ToArray();
        // When nothing matches, nothing is set, so the updater records no change and the log stays
        // quiet.
        if (garbage.Length == 0)
            return;

        // The filtered array replaces the whole key and is stored only when the updater is
        // committed.
        updater.Set("EmailReports", new JArray(reports.Except(garbage)));
        logger.LogInformation("Removed {Count} e-mail reports with user {UserId}", garbage.Length, userId);
    }

    private static T? Read<T>(IGlobalAppSettingsSnapshot snapshot, string rootKey)
    {
        // Unlike Get, T may be a reference type, so a missing value yields null for classes and
        // default for value types.
        return snapshot.GetValue(rootKey) is { Type: not JTokenType.Null } value ? value.ToObject<T>() : default;
    }
}

/// <summary>
/// A user's own work time settings; the values other than the user id are kept as they are.
/// </summary>
public record CustomWorkTime(int UserId)
{
    /// <summary>
    /// On read this collects every JSON property other than UserId, and on write emits them again,
    /// so unknown fields survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken>? Values { get; init; }
}
