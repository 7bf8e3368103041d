/*
 * Wraps async work so that any failure outside the listed request-level exception types is logged
 * through ApplicationLog. It is then rethrown as SoftwareErrorException, with the original kept as
 * the inner exception.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Telemetry;

/// <summary>
/// Errors that describe the caller's request pass as they are; any other failure is logged and
/// thrown as a SoftwareErrorException.
/// </summary>
public static class UnexpectedErrorHelper
{
    public static async Task CatchAndThrowAsSoftwareError(Func<Task> action)
    {
        // Wraps the action so it returns a dummy true, letting both overloads share one catch
        // filter.
        await CatchAndThrowAsSoftwareError(async () => { await action().ConfigureAwait(false); return true; }).ConfigureAwait(false);
    }

    public static async Task<T> CatchAndThrowAsSoftwareError<T>(Func<Task<T>> action)
    {
        try
        {
            return await action().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not (ArgumentException or InvalidOperationException or OperationCanceledException
            or NotFoundException or OperationValidationException or NotAuthorizedException or TimeoutException))
        {
            // Subclasses of the excluded types, such as ArgumentNullException or
            // TaskCanceledException, never reach this point; they pass through unchanged.
            ApplicationLog.WriteError(exception);
            throw new SoftwareErrorException(exception);
        }
    }
}

/// <summary>
/// The message prefixes the inner one, e.g. "Disk full" becomes "Unexpected error: Disk full".
/// </summary>
public class SoftwareErrorException(Exception innerException) : Exception("Unexpected error: " + innerException.Message, innerException);
