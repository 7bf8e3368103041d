/*
 * Holds a domain name as an immutable record that compares by value.
 */
namespace Oblatix.ManicTime.Server.ActiveDirectory
{
    public record ActiveDirectoryDomain( string Name );
}
