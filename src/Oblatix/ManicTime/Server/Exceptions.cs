namespace Oblatix.ManicTime.Server;

/// <summary>
/// What was asked for does not exist; the API answers 404.
/// </summary>
public class NotFoundException(string message) : Exception(message);

/// <summary>
/// The operation is not valid for what it was asked on; the API answers 400.
/// </summary>
public class OperationValidationException(string message) : Exception(message);
