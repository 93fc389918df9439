// Stand-in for the macOS Keychain (there is no Keychain here): each item is a file readable and writable
// only by the user (mode 0600) in the folder "keychain" (mode 0700) under the application data folder.
using System.Security.Cryptography;
using System.Text;

namespace MelbeFen.Platform.Mac;

public sealed class MacCommercialKeychain : ISecretStore
{
    private const UnixFileMode ItemMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    private readonly string _directory = Path.Combine(new MacPlatformPaths().ApplicationDataDirectory, "keychain");

    public async Task<byte[]?> ReadAsync(string key, CancellationToken cancellationToken = default)
    {
        var path = GetPath(key);
        if (!File.Exists(path)) return null;
        return await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
    }

    public async Task WriteAsync(string key, byte[] value, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = GetPath(key);
        var staging = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(staging, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = ItemMode
            }))
            {
                await stream.WriteAsync(value, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            File.Move(staging, path, overwrite: true);
        }
        finally
        {
            File.Delete(staging);
        }
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        File.Delete(GetPath(key));
        return Task.CompletedTask;
    }

    /// <summary>Reads an existing item again (the Keychain may have refused it before); true when it is absent or readable.</summary>
    public async Task<bool> RetryExistingReadAsync(string key)
    {
        try
        {
            await ReadAsync(key).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private string GetPath(string key) =>
        Path.Combine(_directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".item");
}
