/*
 * Resolves Windows accounts by name or security identifier into WindowsUser objects. Each
 * resulting user can later fetch display name and email through this finder. A detail lookup tries
 * the local machine's principal store before the domain and returns the first hit that has a name.
 * Lookup failures are mostly caught and turned into null, with directory errors logged.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;
using System.DirectoryServices.AccountManagement;

#pragma warning disable CA1416

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
    [SupportedOSPlatform("windows")]
    public WindowsUser? Find(string username)
    {
        var usernameWithDomain = username.Contains('\\') || username.Contains('@')
             ? username
             : SharedWindowsHelper.GetMachineNetBiosDomain() + '\\' + username;
        var account = new NTAccount(usernameWithDomain);
        try
        {
            // System exceptions from translating the name to a SID yield null.
            return FindByIdentityReference(account.Translate(typeof(SecurityIdentifier)));
        }
        catch (SystemException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    public WindowsUser? FindBySecurityId(string securityIdentifier)
    {
        // Exceptions from parsing a malformed identifier string are not caught here.
        return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
    }

    [SupportedOSPlatform("windows")]
    public Task<UserDetails?> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
    {
        // Runs the blocking directory queries on a thread-pool thread. A token cancelled before
        // start cancels the task.
        return Task.Run(() =>
        {
            try
            {
                var contextTypes = new[]
                {
                    // First prefer machine context
                    ContextType.Machine,
                    ContextType.Domain,
                };

                foreach (var contextType in contextTypes)
                {
                    // A cancellation raised between lookups is caught below, logged and turned
                    // into null.
                    cancellationToken.ThrowIfCancellationRequested();
                    var result = GetUserDetails(securityIdentifier, contextType);
                    cancellationToken.ThrowIfCancellationRequested();

                    // A result without a name falls through to the next context.
                    if (result?.Name != null)
                        return result;
                }
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }

            return null;
        }, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private UserDetails? GetUserDetails(string securityIdentifier, ContextType contextType)
    {
        try
        {
            using var ctx = new PrincipalContext(contextType);
            using var user = UserPrincipal.FindByIdentity(ctx, securityIdentifier);
            if (user != null)
                return new UserDetails(user.DisplayName ?? user.Name, user.EmailAddress);
        }
        catch (Exception exception)
        {
            // Errors are logged per context so the next context can still be tried.
            ApplicationLog.WriteError(exception);
        }
        return null;
    }

    [SupportedOSPlatform("windows")]
    private WindowsUser? FindByIdentityReference(IdentityReference sid)
    {
        try
        {
            var ntAccount = (NTAccount)sid.Translate(typeof(NTAccount));
            // This finder's detail lookup is attached, so the user can fetch its own details
            // later.
            return new WindowsUser(sid.ToString(), ntAccount.Value, getUserDetailsBySidAsync: GetUserDetailsAsync);
        }
        catch (IdentityNotMappedException)
        {
            // A SID with no mapped account yields null.
            return null;
        }
    }
}
