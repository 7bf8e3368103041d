using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Screenshots lie in the screenshots folder, one folder a user, named by the user id.
/// </summary>
public class ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
{
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var snapshot = globalAppSettings.GetSnapshot();
        var folder = Path.Combine(snapshot.GetScreenshotsSettings().Dir ?? Path.Combine(snapshot.DataDir(), "Screenshots"), userId);
        cancellationToken.ThrowIfCancellationRequested();
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        return Task.CompletedTask;
    }
}
