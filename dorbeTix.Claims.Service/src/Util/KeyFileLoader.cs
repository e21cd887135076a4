/*
 * Loads text key files from disk, synchronously or asynchronously, after checking the path.
 */
using LANLADOR.Security.Cryptography.Key;
using System.Threading.Tasks;

namespace dorbeTix.Claims.Service.Util;

internal sealed class KeyFileLoader
{
    public async Task<TextKeyFile> LoadKeyFileAsync ( string filePath )
    {
        ValidateFilePath ( filePath );

        var keyFile = new TextKeyFile ();
        await keyFile.LoadAsync ( filePath );

        return keyFile;
    }

    public TextKeyFile LoadKeyFile ( string filePath )
    {
        ValidateFilePath ( filePath );

        var keyFile = new TextKeyFile ();
        keyFile.Load ( filePath );

        return keyFile;
    }

    /// <summary>
    /// Both loaders run this first: a null path throws ArgumentNullException, and a path with no
    /// file throws FileNotFoundException carrying the path.
    /// </summary>
    private static void ValidateFilePath ( string filePath )
    {
        ArgumentNullException.ThrowIfNull ( filePath );

        if ( !File.Exists ( filePath ) )
            throw new FileNotFoundException ( message: $"Key file not found at path: {filePath}", filePath );
    }
}
