namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
    /// <summary>
    /// The NetBIOS name of the domain the program runs in: the machine's name when it is in none.
    /// </summary>
    public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
