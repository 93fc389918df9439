/*
 * Holds one playback session together with the authorization key, version and epoch captured when
 * the request started. The shared state decides whether playback may start or must be replaced by
 * comparing against that snapshot. Restrict limits the session to its current pass, and disposing
 * unbinds this authorization from the shared state.
 */
using System;
using MelbeFen.Audio.SoundTouch;

namespace MelbeFen.Desktop;

/// <summary>Scopes one already-selected path to the tier/path available at request start.</summary>
internal sealed class DesktopPlaybackAuthorization : IDisposable
{
    private readonly DesktopAuthorizationState _state;
    private readonly PlaybackSession _session;

    public DesktopPlaybackAuthorization(
        DesktopAuthorizationState state,
        DesktopAuthorizationKey key,
        string version,
        long epoch,
        PlaybackSession session)
    {
        _state = state;
        _session = session;
        Key = key;
        Version = version;
        Epoch = epoch;
    }

    internal DesktopAuthorizationKey Key { get; }
    internal string Version { get; }
    internal long Epoch { get; }
    /// <summary>
    /// Evaluated on each read, so the answer follows the shared state as it changes after this
    /// object was created.
    /// </summary>
    public bool CanStart => _state.CanStartPlayback(this);
    public bool NeedsReplacement => _state.NeedsPlaybackReplacement(this);

    internal void Restrict()
    {
        _session.RestrictPlaybackToCurrentPass();
    }

    public void Dispose()
    {
        _state.UnbindPlayback(this);
    }
}
