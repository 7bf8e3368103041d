using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Stores and retrieves XML elements containing Data Protection keys in encrypted form.
/// This implementation of <see cref="IXmlRepository"/> utilizes the file system
/// to store the keys.
/// </summary>
internal class FileXmlRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _globalAppSettingsSnapshot;
    private readonly ILogger _logger;

    public FileXmlRepository(IGlobalAppSettingsSnapshot globalAppSettingsSnapshot, ILoggerFactory loggerFactory)
    {
        _globalAppSettingsSnapshot = globalAppSettingsSnapshot;
        _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }

    /// <summary>
    /// Returns all elements from the storage.
    /// </summary>
    /// <returns>A collection of XML elements containing keys (each element is a key) as an array.</returns>
    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var directory = GetDirectory();

        if ( !directory.Exists )
            return Array.Empty<XElement>();

        // Only files directly in the folder whose names end in ".data-protection.xml" are read.
        // Files that fail to decrypt come back as null and are dropped.
        return directory.EnumerateFileSystemInfos( "*.data-protection.xml", SearchOption.TopDirectoryOnly )
            .Select( file => GetElement( file.FullName ) )
            .Where( element => element != null )
            .ToArray();
    }

    /// <summary>
    /// Called by the Data Protection system to store a new element in the <see cref="IXmlRepository"/>.
    /// </summary>
    /// <param name="element">The <see cref="XElement"/> to store in the <see cref="IXmlRepository"/>.</param>
    /// <param name="friendlyName">The friendly name used as the file name of the element.</param>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="element"/> is null.</exception>
    public void StoreElement( XElement element, string friendlyName )
    {
        if ( element == null )
            throw new ArgumentNullException( nameof( element ) );

        // The name becomes part of a file path, so only letters, digits, '_', '-' and '.' are
        // accepted. For example "key-1.a" passes and "../x" is rejected.
        if ( string.IsNullOrEmpty( friendlyName ) || !friendlyName.All( c => char.IsLetterOrDigit( c ) || c == '_' || c == '-' || c == '.' ) )
            throw new InvalidOperationException( "$Unsafe identifier provided: \"" + friendlyName + "\"." );

        var directory = GetDirectory();
        // Create does nothing if the folder already exists, so repeated stores are fine.
        directory.Create();

        var path = Path.Combine( directory.FullName, friendlyName + ".data-protection.xml" );

        // An existing file with the same name is overwritten.
        File.WriteAllBytes( path, AesXmlProtector.EncryptXml( element ) );

        _logger.LogInformation( $"DataProtection key \"{friendlyName}\" stored at \"{path}" );
    }

    private XElement? GetElement( string path )
    {
        try
        {
            return AesXmlProtector.DecryptXml( File.ReadAllBytes( path ) );
        }
        catch ( Exception ex )
        {
            _logger.LogError( ex, "Error reading data protection keys from {Path}", path );

            // A file that cannot be decrypted is deleted and never retried; one that cannot be read
            // now (locked by another process, say) is kept for the next read. After a key or IV
            // change, every stored key is removed on the next read.
            if ( ex is not IOException and not UnauthorizedAccessException )
                File.Delete( path );

            return null;
        }
    }

    /// <summary>
    /// The keys live in "DataProtectionKeys" under the configured data folder.
    /// </summary>
    DirectoryInfo GetDirectory()
    {
        return new DirectoryInfo( Path.Combine( _globalAppSettingsSnapshot.DataDir(), "DataProtectionKeys" ) );
    }
}
