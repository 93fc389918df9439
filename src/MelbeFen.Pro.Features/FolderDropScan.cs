/*
 * Walks dropped files and folders depth first on a background task. It streams accepted audio
 * paths to one reader in fixed-size batches through a bounded channel. The constructor starts the
 * scan at once; the caller reads with ReadBatchesAsync and awaits Completion for the counts.
 * Scanning stops at the first cap reached (entries, accepted files, depth or seconds), with time
 * measured from construction. Reader and scan share one cancellation source: abandoning the read
 * cancels the scan, and the source is disposed only after the scan task ends.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace MelbeFen.Pro.Features;

public sealed class FolderDropScan
{
    private readonly Channel<IReadOnlyList<string>> _batches;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly CancellationToken _token;
    private readonly Func<string, FileAttributes> _attributes;
    private readonly int _seconds;
    private readonly Stopwatch _elapsed = Stopwatch.StartNew();

    /// <summary>
    /// Public entry point that uses the real file system and a fixed set of default limits.
    /// </summary>
    public FolderDropScan(IEnumerable<string> paths, Func<string, bool> isAudio)
        : this(paths, isAudio, Directory.EnumerateFileSystemEntries, File.GetAttributes, new FolderDropLimits(100_000, 10_000, 32, 100, 30))
    {
    }

    internal FolderDropScan(IEnumerable<string> paths, Func<string, bool> isAudio, Func<string, IEnumerable<string>> enumerate, Func<string, FileAttributes> attributes, FolderDropLimits limits)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(isAudio);
        if (limits.Entries < 1 || limits.AudioFiles < 1 || limits.Depth < 1 || limits.Batch < 1 || limits.Seconds < 1)
            throw new ArgumentOutOfRangeException(nameof(limits));
        // One path past the entry cap is taken to detect an oversized drop without reading the
        // whole sequence; checked makes a cap of int.MaxValue throw OverflowException instead of
        // wrapping negative.
        string[] roots = paths.Take(checked(limits.Entries + 1)).ToArray();
        bool rootLimited = roots.Length > limits.Entries;
        if (rootLimited) Array.Resize(ref roots, limits.Entries);
        _token = _cancellation.Token;
        _attributes = attributes;
        _seconds = limits.Seconds;
        // Capacity two with Wait mode blocks the scan once it is two full batches ahead of the
        // reader, so memory follows the reader's pace.
        _batches = Channel.CreateBounded<IReadOnlyList<string>>(new BoundedChannelOptions(2)
        { SingleWriter = true, SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
        Completion = Task.Run(() => Scan(roots, rootLimited, isAudio, enumerate, attributes, limits));
    }

    public Task<FolderDropResult> Completion { get; }
    public bool IsCancellationRequested => _token.IsCancellationRequested;
    public bool TimeLimitReached => _elapsed.Elapsed >= TimeSpan.FromSeconds(_seconds);

    /// <summary>
    /// Re-checks a batch before use, since entries may have changed after the scan. A path is kept
    /// only if it is still neither a directory nor a reparse point, and a path whose lookup throws
    /// one of the listed exceptions is dropped. At the time limit the paths checked so far are
    /// returned; cancellation throws. The audio test is not repeated.
    /// </summary>
    public Task<IReadOnlyList<string>> RevalidateBatchAsync(IReadOnlyList<string> batch)
    {
        return Task.Run(() =>
        {
            List<string> valid = new(batch.Count);
            foreach (string path in batch)
            {
                _token.ThrowIfCancellationRequested();
                if (TimeLimitReached) break;
                try
                {
                    FileAttributes attributes = _attributes(path);
                    _token.ThrowIfCancellationRequested();
                    if (TimeLimitReached) break;
                    if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0) valid.Add(path);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
            }
            return (IReadOnlyList<string>)valid;
        }, _token);
    }

    /// <summary>
    /// If the loop ends other than by the channel completing (the caller breaks, an exception or
    /// cancellation), the scan is cancelled, which also frees it if it is blocked writing to a full
    /// channel.
    /// </summary>
    public async IAsyncEnumerable<IReadOnlyList<string>> ReadBatchesAsync()
    {
        bool completed = false;
        try
        {
            await foreach (var batch in _batches.Reader.ReadAllAsync(_token))
            {
                _token.ThrowIfCancellationRequested();
                yield return batch;
            }
            completed = true;
        }
        finally
        {
            if (!completed) Cancel();
            // The scan task still uses the token, so disposal waits for Completion when it has not
            // finished.
            if (Completion.IsCompleted) _cancellation.Dispose();
            else Completion.ContinueWith(_ => _cancellation.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// The source may already be disposed once reading has ended, hence the swallowed
    /// ObjectDisposedException.
    /// </summary>
    public void Cancel() { try { _cancellation.Cancel(); } catch (ObjectDisposedException) { } }

    private FolderDropResult Scan(string[] roots, bool rootLimited, Func<string, bool> isAudio, Func<string, IEnumerable<string>> enumerate, Func<string, FileAttributes> attributes, FolderDropLimits limits)
    {
        // Keyed on the full path, so an entry reached twice, through two roots or a repeated
        // argument, is visited once.
        HashSet<string> seen = new(MelbeFen.Core.FileSystemPathComparer.Instance);
        Stack<(string Path, int Depth)> stack = new();
        foreach (string root in roots.Reverse()) stack.Push((root, 0));
        List<string> batch = new(limits.Batch);
        // Blocks this thread-pool thread while the channel is full; the array copy lets the list
        // be reused.
        void Publish() { _batches.Writer.WriteAsync(batch.ToArray(), _token).AsTask().GetAwaiter().GetResult(); batch.Clear(); }
        // Each root counts as one entry toward the entry cap, as does every child listed later.
        int enumerated = roots.Length, accepted = 0, rejected = 0;
        bool limited = rootLimited;
        try
        {
            while (stack.TryPop(out var item))
            {
                _token.ThrowIfCancellationRequested();
                if (_elapsed.Elapsed >= TimeSpan.FromSeconds(limits.Seconds)) { limited = true; break; }
                try
                {
                    string path = Path.GetFullPath(item.Path);
                    if (!seen.Add(path)) continue;
                    FileAttributes kind = attributes(path);
                    _token.ThrowIfCancellationRequested();
                    if (_elapsed.Elapsed >= TimeSpan.FromSeconds(limits.Seconds)) { limited = true; break; }
                    // Reparse points are counted as rejected and never followed.
                    if ((kind & FileAttributes.ReparsePoint) != 0) { rejected++; continue; }
                    if ((kind & FileAttributes.Directory) == 0)
                    {
                        if (!isAudio(path)) { rejected++; continue; }
                        batch.Add(path);
                        accepted++;
                        if (batch.Count == limits.Batch) Publish();
                        // Hitting the audio cap counts as limited only when work remains: with a
                        // cap of 3, if the third file was the last stack item, the result is not
                        // limited.
                        if (accepted >= limits.AudioFiles) { limited = stack.Count > 0; break; }
                        continue;
                    }
                    // Roots are depth 0, so with a cap of 32, folders at depths 0 to 31 are listed
                    // and one at 32 is rejected.
                    if (item.Depth >= limits.Depth) { rejected++; limited = true; continue; }
                    List<string> children = [];
                    try
                    {
                        if (enumerated >= limits.Entries) { limited = true; continue; }
                        var childrenSource = enumerate(path);
                        if (_elapsed.Elapsed >= TimeSpan.FromSeconds(limits.Seconds)) { limited = true; break; }
                        using var enumerator = childrenSource.GetEnumerator();
                        while (true)
                        {
                            _token.ThrowIfCancellationRequested();
                            // Checked before each MoveNext so a huge folder stops at the entry
                            // cap; children read before a break or an I/O error are still pushed.
                            if (enumerated >= limits.Entries || _elapsed.Elapsed >= TimeSpan.FromSeconds(limits.Seconds)) { limited = true; break; }
                            if (!enumerator.MoveNext()) break;
                            if (_elapsed.Elapsed >= TimeSpan.FromSeconds(limits.Seconds)) { limited = true; break; }
                            enumerated++;
                            children.Add(enumerator.Current);
                        }
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { rejected++; }
                    // Case-insensitive order with an ordinal tie-break fixes the order even for
                    // names differing only in case: "B.mp3", then "b.mp3", then "c.mp3".
                    children.Sort((left, right) => { int result = StringComparer.OrdinalIgnoreCase.Compare(left, right); return result == 0 ? StringComparer.Ordinal.Compare(left, right) : result; });
                    // Pushed in reverse so children pop in sorted order.
                    for (int childIndex = children.Count - 1; childIndex >= 0; childIndex--) stack.Push((children[childIndex], item.Depth + 1));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { rejected++; }
            }
            if (batch.Count > 0) Publish();
            // The two trailing flags are set on the cancellation and unexpected-failure paths
            // below; a failure also adds one rejection and marks the result limited. Completing
            // the writer in finally ends the reader's loop on every exit.
            return new FolderDropResult(accepted, rejected, limited, false, false);
        }
        catch (OperationCanceledException) when (_token.IsCancellationRequested) { return new FolderDropResult(accepted, rejected, limited, true, false); }
        catch (Exception) { return new FolderDropResult(accepted, rejected + 1, true, _token.IsCancellationRequested, true); }
        finally { _batches.Writer.TryComplete(); }
    }
}
