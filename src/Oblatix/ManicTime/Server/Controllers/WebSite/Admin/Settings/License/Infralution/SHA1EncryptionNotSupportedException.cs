/*
 * Defines an exception with no extra state, and each of its three constructors passes its
 * arguments straight to the matching Exception constructor.
 */
using System;
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
public class SHA1EncryptionNotSupportedException : Exception
{
    public SHA1EncryptionNotSupportedException() : base()
    {
    }

    public SHA1EncryptionNotSupportedException(string message) : base(message)
    {
    }

    public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner)
    {
    }
}
