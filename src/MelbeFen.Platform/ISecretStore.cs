/*
 * Declares an async byte store keyed by string, with read, write and delete; a read may yield
 * null.
 */
namespace MelbeFen.Platform;

public interface ISecretStore
{
    Task<byte[]?> ReadAsync(string key, CancellationToken cancellationToken = default);
    Task WriteAsync(string key, byte[] value, CancellationToken cancellationToken = default);
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
