/// <summary>
/// Holds mutable static strings for licensing trace output. Error formats take the exception
/// message as {0} and the path as {1}, and titles take the product name. The format and title
/// strings start empty, so their output stays empty until they are assigned.
/// </summary>
internal static class LogMessages
{
	public static string ReadErrorFormat = string.Empty;

	public static string ReadErrorTitle = string.Empty;

	public static string GeneralErrorFormat = string.Empty;

	public static string GeneralErrorTitle = string.Empty;

	public static string UnknownProduct = string.Empty;

	public static string WriteErrorFormat = string.Empty;

	public static string WriteErrorTitle = string.Empty;

	public static string EncryptedString = "EncryptedString";

	public static string InvalidFileRemoval = "{1} could not be deleted: {0}";

	public static string TraceSwitch = "Licensing";
}
