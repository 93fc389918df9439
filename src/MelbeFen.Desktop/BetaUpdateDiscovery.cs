namespace MelbeFen.Desktop;

/// <summary>
/// Beta-channel update discovery. Alpha and beta builds are sent to the download portal by
/// <see cref="PrereleaseUpdateCheck"/>, so this discovery holds no connection of its own; the window owns and disposes it.
/// </summary>
internal sealed class BetaUpdateDiscovery : IDisposable
{
    /// <summary>
    /// Nothing to release, so calling this more than once is harmless.
    /// </summary>
    public void Dispose()
    {
    }
}
