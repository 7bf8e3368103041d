/*
 * On systems other than Windows, sets up ASP.NET Core Data Protection to keep keys in the
 * FileXmlRepository taken from the Autofac container; on Windows it registers nothing.
 */
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

internal static class DataProtectionSetup
{
    public static void AddEncryptedDataProtection( this IServiceCollection services,
        IContainer applicationContainer )
    {
        if ( OperatingSystem.IsWindows() )
            return;

        services.AddDataProtection()
            .AddKeyManagementOptions( options =>
            {
                // Key XML is not wrapped at this stage, because FileXmlRepository encrypts each
                // file with AesXmlProtector.
                options.XmlEncryptor = new NullXmlEncryptor();
                options.XmlRepository = applicationContainer.Resolve<FileXmlRepository>();
            } );
    }
}
