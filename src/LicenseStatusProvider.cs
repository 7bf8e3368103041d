/*
 * Reads the license string from the global client settings snapshot and maps it to license info.
 * It returns null when the string doesn't parse or when the criteria factory gives no options. An
 * unlimited period returns the shared LicenseInfo.rqw; any other period returns a new LicenseInfo
 * holding the period and the options built from its start and end.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseStatusProvider
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly CriteriaFactory _criteriaFactory;

    public LicenseStatusProvider(GlobalAppSettings globalAppSettings, CriteriaFactory criteriaFactory)
    {
        _globalAppSettings = globalAppSettings;
        _criteriaFactory = criteriaFactory;
    }

    public LicenseInfo Resolve()
    {
        ClientSettingsDto clientSettings = GlobalAppSettingsExtensions.GetClientSettings(_globalAppSettings.GetSnapshotForGlobalScope(null, false)).DeserializeGlobal();
        ClientSettingsLicensingDto licensing = clientSettings?.Licensing;
        NullGuard.yom(licensing);

        // A missing settings object or licensing section leaves a null string here, which Parse
        // turns into null.
        PeriodSpec period = PeriodSpec.Parse(licensing?.License);
        if (period == null)
        {
            return null;
        }

        if (period.Kind == PeriodKind.Unlimited)
        {
            return LicenseInfo.rqw;
        }

        ReportOptions options = _criteriaFactory.Create(period.Start, period.End);
        if (options == null)
        {
            return null;
        }

        return new LicenseInfo(period, options);
    }
}
