using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Configuration;

internal class LicenseWriter(GlobalAppSettings globalAppSettings)
{
    /// <summary>
    /// Writes the licence into the global client settings as the text that PeriodSpec.Parse reads.
    /// </summary>
    public async Task WriteLicenseAsync(PeriodSpec license, CancellationToken cancellationToken)
    {
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var clientSettings = updater.GetClientSettings().DeserializeGlobal() ?? new ClientSettingsDto();
        clientSettings.Licensing ??= new ClientSettingsLicensingDto();
        clientSettings.Licensing.License = license.Kind == PeriodKind.Unlimited
            ? StringTable.ywo(21413)
            : license.Start + StringTable.ywo(21471) + license.End;
        updater.SetClientSettings(clientSettings);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
