using System.Diagnostics;

namespace MelbeFen.Core;

public sealed record NativeRuntimeFile(string Name, long Length, string Sha256);

public sealed class NativeRuntimeIntegrityException : Exception {
    public NativeRuntimeIntegrityException()
        : base("The bundled FFmpeg runtime is missing, changed or not approved for this platform. Reinstall the application.") { }
}

/// <summary>A verified FFmpeg runtime whose files stay open (read-shared) until the lease is disposed, so they cannot be replaced while in use.</summary>
public sealed class ApprovedFfmpegLease : IDisposable {
    /// <summary>
    /// Owned by the lease from construction on; Dispose closes every handle and empties the list.
    /// </summary>
    readonly List<FileStream> _handles;
    bool _disposed;

    public ApprovedFfmpegLease(string executablePath, string manifestSha256, IReadOnlyList<NativeRuntimeFile> files, List<FileStream> handles, bool developmentOverride) {
        ExecutablePath = executablePath; ManifestSha256 = manifestSha256; Files = files; _handles = handles; DevelopmentOverride = developmentOverride;
    }

    public string ExecutablePath { get; }
    public string ManifestSha256 { get; }
    public IReadOnlyList<NativeRuntimeFile> Files { get; }
    public bool DevelopmentOverride { get; }

    /// <summary>Drains standard error, waits for the started process to exit and returns its error text. On cancellation the process tree is killed.</summary>
    public async Task<string> CompleteAsync(Process process, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(process);
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var stop = cancellationToken.Register(() => {
            // Kill throws when the process has already exited or cannot be reached; in either case
            // there is nothing left to stop.
            try { if (!process.HasExited) process.Kill(true); }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        });
        // Standard error is read to the end before waiting, so a full error pipe cannot stall the
        // process. These awaits are not cancellable; they finish once a killed process closes the
        // pipe.
        var error = await process.StandardError.ReadToEndAsync(CancellationToken.None).ConfigureAwait(false);
        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        // A cancelled run still throws after the process is gone, even if it had finished
        // normally.
        cancellationToken.ThrowIfCancellationRequested();
        return error;
    }

    public void Dispose() {
        if (_disposed) return;
        // Set first so a second Dispose returns at once.
        _disposed = true;
        foreach (var handle in _handles) handle.Dispose();
        _handles.Clear();
    }
}
