using Microsoft.Extensions.Logging.Abstractions;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The program's log for code without a logger of its own; the start sets Logger.
/// </summary>
public static class ApplicationLog
{
    public static ILogger Logger { get; set; } = NullLogger.Instance;

    public static void WriteInfo(string message) => Logger.LogInformation("{Message}", message);

    public static void WriteError(Exception exception) => Logger.LogError(exception, "{Message}", exception.Message);
}
