/*
 * Once RestrictCurrentPlayback captures a frame budget, playback may continue only until those
 * frames are reserved or until the wall-clock time they represent at the given sample rate has
 * passed, whichever comes first. Every member takes one lock, and the time limit is checked lazily
 * whenever a member calls ExpireIfNeeded. Nothing here clears the restriction, so new playback
 * stays disallowed after it. EndContinuation stops everything at once.
 */
namespace MelbeFen.Core;

/// <summary>Bounds continued playback by a captured frame budget and the matching wall-clock time.</summary>
public sealed class PlaybackContinuationLimit
{
    private readonly object _gate;
    private readonly TimeProvider _timeProvider;
    private bool _restricted;
    /// <summary>
    /// True when no more frames may be reserved, either because the budget ran out or because of
    /// timeout, EndContinuation, or nothing to continue.
    /// </summary>
    private bool _blocked;
    /// <summary>
    /// Still true after the budget is used up, letting already reserved frames drain until the
    /// deadline; only timeout or EndContinuation clear it.
    /// </summary>
    private bool _mayDrain;
    private long _remainingFrames;
    private long _startedTimestamp;
    private double _maximumSeconds;

    public PlaybackContinuationLimit(TimeProvider? timeProvider = null)
    {
        _gate = new();
        _timeProvider = timeProvider ?? TimeProvider.System;
        _mayDrain = true;
    }

    public bool IsRestricted
    {
        get
        {
            lock (_gate)
            {
                return _restricted;
            }
        }
    }

    /// <summary>
    /// False as soon as a restriction exists, even while frames remain.
    /// </summary>
    public bool CanStartPlayback
    {
        get
        {
            lock (_gate)
            {
                return !_restricted;
            }
        }
    }

    public bool IsBlocked
    {
        get
        {
            lock (_gate)
            {
                ExpireIfNeeded();
                return _blocked;
            }
        }
    }

    public bool CanDrainReservedFrames
    {
        get
        {
            lock (_gate)
            {
                ExpireIfNeeded();
                return _mayDrain;
            }
        }
    }

    public void RestrictCurrentPlayback(bool isPlaying, long remainingOutputFrames, int sampleRate)
    {
        lock (_gate)
        {
            // A repeated call keeps the first captured budget and deadline.
            if (_restricted)
            {
                ExpireIfNeeded();
                return;
            }
            _restricted = true;
            // Example: when called with isPlaying false, the limit blocks immediately and nothing
            // may drain.
            _blocked = !isPlaying || remainingOutputFrames <= 0 || sampleRate <= 0;
            _mayDrain = !_blocked;
            if (_blocked)
            {
                return;
            }
            _remainingFrames = remainingOutputFrames;
            // Example: 48,000 frames at 48,000 Hz give a one-second deadline.
            _maximumSeconds = remainingOutputFrames / (double)sampleRate;
            _startedTimestamp = _timeProvider.GetTimestamp();
        }
    }

    public int ReserveOutputFrames(int requestedFrames)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(requestedFrames);
        lock (_gate)
        {
            ExpireIfNeeded();
            if (_blocked)
            {
                return 0;
            }
            if (!_restricted)
            {
                return requestedFrames;
            }
            // Example: with 1,000 frames left and 4,096 requested, 1,000 are returned and the
            // limit blocks; the cast cannot overflow because the minimum is at most
            // requestedFrames.
            var frames = (int)Math.Min(requestedFrames, _remainingFrames);
            _remainingFrames -= frames;
            if (_remainingFrames == 0)
            {
                _blocked = true;
            }
            return frames;
        }
    }

    /// <summary>
    /// Has no effect unless a restriction has been set.
    /// </summary>
    public void EndContinuation()
    {
        lock (_gate)
        {
            if (!_restricted)
            {
                return;
            }
            _remainingFrames = 0;
            _blocked = true;
            _mayDrain = false;
        }
    }

    private void ExpireIfNeeded()
    {
        if (!_restricted || !_mayDrain)
        {
            return;
        }
        var elapsed = _timeProvider.GetElapsedTime(_startedTimestamp).TotalSeconds;
        // Negative elapsed time is treated as expired, as is reaching the deadline.
        if (elapsed is < 0 || elapsed >= _maximumSeconds)
        {
            _remainingFrames = 0;
            _blocked = true;
            _mayDrain = false;
        }
    }
}
