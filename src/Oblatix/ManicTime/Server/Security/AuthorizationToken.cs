namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The set of operations the user holds.
/// </summary>
public class AuthorizationToken(IEnumerable<Operation> operations)
{
    private readonly HashSet<Operation> _operations = [.. operations];

    public static readonly AuthorizationToken NotSet = new([]);

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new NotAuthorizedException(operation);
    }
}

public class NotAuthorizedException(Operation operation) : Exception($"Operation {operation} is not authorized.");
