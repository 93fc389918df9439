/*
 * Tracks desktop playback authorization in one shared instance. It keeps a generation stamp for
 * each installation and channel, which decides whether an operation is still current. It records
 * denials stamped by the same logical clock. It also holds the one key and version currently
 * allowed to play, plus an epoch. Playback bindings capture the key, version and epoch when
 * created, and each change to these restricts bindings or bumps the epoch so that old bindings
 * cannot start. Only some members lock Gate; the rest do not take it themselves.
 */
using System;
using System.Collections.Generic;

using MelbeFen.Audio.SoundTouch;

namespace MelbeFen.Desktop;

internal sealed class DesktopAuthorizationState
{
  public object Gate { get; } = new();
  /// <summary>
  /// Holds the last committed Started stamp for each installation and channel; a pair that is
  /// absent reads as zero.
  /// </summary>
  private readonly Dictionary<(string Installation, string Channel), long> _generations = new();
  /// <summary>
  /// Holds the clock value at which each denial was recorded; a null version denies every version
  /// of the key.
  /// </summary>
  private readonly Dictionary<(DesktopAuthorizationKey Key, string? Version), long> _denials = new();
  private readonly HashSet<DesktopPlaybackAuthorization> _playbackBindings = new();
  /// <summary>
  /// Logical clock shared by operations and denials so their stamps can be compared; each Begin or
  /// new denial advances it by one.
  /// </summary>
  private long _clock;
  private DesktopAuthorizationKey? _playbackKey;
  private string? _playbackVersion;
  private DateTimeOffset? _paidDeadline;
  private long _playbackEpoch;

  public static DesktopAuthorizationState Shared { get; } = new();

  /// <summary>
  /// Example: with no commit yet and _clock at 5, this returns generation 0 and Started 6.
  /// </summary>
  public DesktopAuthorizationOperation Begin(string installation, string channel)
  {
    var generation = _generations.GetValueOrDefault((installation, channel));
    return new DesktopAuthorizationOperation(generation, ++_clock);
  }
  public bool IsCurrent(string installation, string channel, DesktopAuthorizationOperation operation)
    => operation.Generation == _generations.GetValueOrDefault((installation, channel));

  /// <summary>
  /// True when no explicit change was committed after this operation began: a commit stamped 6
  /// rejects an operation started at 4 but accepts one started at 7.
  /// </summary>
  public bool CanApplyActivation(string installation, string channel, DesktopAuthorizationOperation operation)
    => _generations.GetValueOrDefault((installation, channel)) <= operation.Started;

  public void CommitExplicitChange(string installation, string channel, DesktopAuthorizationOperation operation)
    => _generations[(installation, channel)] = operation.Started;

  public void Deny(DesktopAuthorizationKey key, string? version)
  {
    if (_denials.ContainsKey((key, version))) return;
    _denials.Add((key, version), ++_clock);
    foreach (var binding in _playbackBindings)
      if (binding.Key == key && (version is null || binding.Version == version)) binding.Restrict();
  }
  public bool IsDenied(DesktopAuthorizationKey key, string? version)
    => _denials.ContainsKey((key, null)) || _denials.ContainsKey((key, version));

  /// <summary>
  /// Missing entries read as zero, so only a denial stamped after started, such as 8 against 6,
  /// returns true.
  /// </summary>
  public bool DeniedAfter(DesktopAuthorizationKey key, string? version, long started)
    => _denials.GetValueOrDefault((key, null)) > started
       || _denials.GetValueOrDefault((key, version)) > started;

  public void Recover(DesktopAuthorizationKey key, string? version)
  {
    // The epoch is bumped only when a denial existed, which invalidates bindings made while denied
    // and forces playback to bind again.
    if (IsDenied(key, version)) _playbackEpoch++;
    _denials.Remove((key, null));
    _denials.Remove((key, version));
  }

  public void ObserveValidAuthorization(DesktopAuthorizationKey key, string version, DateTimeOffset? paidDeadline = null)
  {
    // A different key or version restricts every binding, not only the bindings for the old key.
    if (_playbackKey != key || _playbackVersion != version)
    {
      _playbackEpoch++;
      foreach (var binding in _playbackBindings) binding.Restrict();
    }
    _playbackKey = key;
    _playbackVersion = version;
    // The deadline is kept only when the channel is exactly "commercial"; authorizations on other
    // channels never expire here.
    _paidDeadline = key.Channel == "commercial" ? paidDeadline : null;
  }

  private void ObserveInvalidAuthorization(DesktopAuthorizationKey key, string version)
  {
    if (_playbackKey != key || _playbackVersion != version) return;
    foreach (var binding in _playbackBindings)
      if (binding.Key == key && binding.Version == version) binding.Restrict();
    _playbackKey = null;
    _playbackVersion = null;
    _paidDeadline = null;
    _playbackEpoch++;
  }

  public void ObserveNoValidAuthorization(string product, string edition, string channel, string installationId, string version)
  {
    lock (Gate)
    {
      var key = _playbackKey;
      if (key is null || _playbackVersion != version
          || !string.Equals(key.Product, product, StringComparison.OrdinalIgnoreCase)
          || !string.Equals(key.Edition, edition, StringComparison.OrdinalIgnoreCase)
          || !string.Equals(key.Channel, channel, StringComparison.OrdinalIgnoreCase)
          || !string.Equals(key.InstallationId, installationId, StringComparison.OrdinalIgnoreCase))
        return;
      ObserveInvalidAuthorization(key, version);
    }
  }

  public bool CanBeginPlayback
  {
    get { lock (Gate) { ExpirePaidAuthorization(); return _playbackKey is not null && !IsDenied(_playbackKey, _playbackVersion); } }
  }

  public DesktopPlaybackAuthorization BindPlayback(PlaybackSession session)
  {
    lock (Gate)
    {
      var binding = new DesktopPlaybackAuthorization(this, _playbackKey, _playbackVersion, _playbackEpoch, session);
      _playbackBindings.Add(binding);
      // The binding is registered even when it cannot start, so later changes still reach it; it
      // stays in the set until UnbindPlayback removes it.
      if (!CanStartPlayback(binding)) binding.Restrict();
      return binding;
    }
  }

  internal bool CanStartPlayback(DesktopPlaybackAuthorization binding)
  {
    lock (Gate)
    {
      // Expiring first means a paid deadline that has passed clears the key, so the checks below
      // fail.
      ExpirePaidAuthorization();
      return _playbackBindings.Contains(binding)
             && binding.Key is not null && binding.Key == _playbackKey
             && binding.Version == _playbackVersion && binding.Epoch == _playbackEpoch
             && !IsDenied(binding.Key, binding.Version);
    }
  }

  private void ExpirePaidAuthorization()
  {
    if (_paidDeadline is { } deadline && DateTimeOffset.UtcNow >= deadline
        && _playbackKey is { } key && _playbackVersion is { } version)
      ObserveInvalidAuthorization(key, version);
  }
  internal bool NeedsPlaybackReplacement(DesktopPlaybackAuthorization binding)
  {
    lock (Gate)
      return CanBeginPlayback && (binding.Key != _playbackKey || binding.Version != _playbackVersion || binding.Epoch != _playbackEpoch);
  }
  internal void UnbindPlayback(DesktopPlaybackAuthorization binding)
  {
    lock (Gate) _playbackBindings.Remove(binding);
  }
}
