/*
 * Reads the multitenancy switch again on every access, from the global scope with configuration as
 * fallback.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Server.Settings;

public class MultitenancySettings(GlobalAppSettings globalAppSettings) : IMultitenancySettings
{
    public bool Enabled => globalAppSettings.GetSnapshotForGlobalScope(null, false).MultitenancyEnabled();
}
