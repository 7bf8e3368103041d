// Stand-in for the Windows account directory on hosts without one: the accounts (security id,
// account name, display name, e-mail) are read from the JSON file named by the configuration key
// WindowsAccountsFile, e.g. [{"SecurityId":"S-1-5-21-1","AccountName":"HOST\\bob","DisplayName":"Bob","Email":"bob@example.com"}].
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

#pragma warning disable CA1416

namespace Oblatix.ManicTime.Server.Stubs;

public class WindowsAccountsFileUserFinder(IConfiguration configuration) : IWindowsUserFinder
{
    /// <summary>
    /// A name without a domain matches the account name after its domain.
    /// </summary>
    public WindowsUser? Find(string username)
    {
        return ToWindowsUser(ReadAccounts().FirstOrDefault(account =>
            string.Equals(account.AccountName, username, StringComparison.OrdinalIgnoreCase)
            || (!username.Contains('\\') && account.AccountName.EndsWith("\\" + username, StringComparison.OrdinalIgnoreCase))));
    }

    public WindowsUser? FindBySecurityId(string securityIdentifier)
    {
        return ToWindowsUser(ReadAccounts().FirstOrDefault(account => account.SecurityId == securityIdentifier));
    }

    private WindowsUser? ToWindowsUser(Account? account)
    {
        return account == null ? null : new WindowsUser(account.SecurityId, account.AccountName,
            (_, _) => Task.FromResult(new UserDetails(account.DisplayName, account.Email)));
    }

    private Account[] ReadAccounts()
    {
        var path = configuration["WindowsAccountsFile"];
        return string.IsNullOrEmpty(path) || !File.Exists(path) ? [] : JsonConvert.DeserializeObject<Account[]>(File.ReadAllText(path)) ?? [];
    }

    private record Account(string SecurityId, string AccountName, string? DisplayName, string? Email);
}
