/*
 * Runs stem separation in a child process and supervises it; by default the child is this
 * program's own executable started with --stem-worker. CreateAsync checks memory and disk
 * estimates, opens an ffmpeg lease and a private job workspace, starts the worker, and records all
 * three as the single active job under _gate. It relays parsed progress lines from standard
 * output, collects bounded error text from standard error, and maps the exit code to success or an
 * exception. Cancellation and Dispose kill the worker's process tree. When exit can't be
 * confirmed, the workspace is retained, not deleted, and RetainedWorkspaceId and CleanupIncomplete
 * report how cleanup ended.
 */
using System.Diagnostics;
using System.Text;
using MelbeFen.Core;
using Spike = MelbeFen.StemSeparation.Spike;

namespace MelbeFen.Pro.Features;

/// <summary>Checks for and supervises the separate Pro stem worker.</summary>
public sealed class StemWorkerService : IDisposable
{
    private readonly Func<long> _reportedMemory = () => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
    private readonly Func<ProcessStartInfo, Process>? _processFactory;
    private readonly string _root;
    private readonly string _workerPath;
    private readonly object _gate = new();
    private readonly Func<Core.ApprovedFfmpegLease>? _runtimeFactory;
    private readonly Func<string, long?> _availableSpace = AudioStorage.AvailableBytes;
    private readonly Func<string, StemJobWorkspace> _workspaceFactory = StemJobWorkspace.Create;
    /// <summary>
    /// The running job, set and cleared only under _gate; while it is non-null, another CreateAsync
    /// call throws.
    /// </summary>
    private (Process Process, Core.ApprovedFfmpegLease Runtime, StemJobWorkspace Workspace)? _activeJob;
    private readonly string? _modelSha256;

    public StemWorkerService(string? root = null, string? workerPath = null, string? modelSha256 = null)
    {
        _root = root ?? Path.Combine(AppContext.BaseDirectory, "stem-separation");
        _workerPath = workerPath ?? Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "MelbeFenoratory Pro.exe");
        _modelSha256 = modelSha256;
    }

    /// <summary>
    /// Constructor for injected dependencies; with a process factory present, IsAvailable is true
    /// without checking any installed files.
    /// </summary>
    internal StemWorkerService(
        Func<ProcessStartInfo, Process> processFactory,
        string root,
        Func<string, long?>? availableSpace = null,
        Func<long>? reportedMemory = null,
        Func<string, StemJobWorkspace>? workspaceFactory = null,
        Func<Core.ApprovedFfmpegLease>? runtimeFactory = null)
        : this(root, null)
    {
        _processFactory = processFactory ?? throw new ArgumentNullException(nameof(processFactory));
        _availableSpace = availableSpace ?? AudioStorage.AvailableBytes;
        _reportedMemory = reportedMemory ?? (() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
        _workspaceFactory = workspaceFactory ?? StemJobWorkspace.Create;
        _runtimeFactory = runtimeFactory;
    }

    internal const int MaximumErrorCharacters = 16 * 1024;
    private static readonly TimeSpan ExitConfirmation = TimeSpan.FromSeconds(10);

    public string? RetainedWorkspaceId { get; private set; }
    public bool CleanupIncomplete { get; private set; }
    public bool IsAvailable
        => _processFactory is not null || (File.Exists(_workerPath) && File.Exists(WorkerAssemblyPath) && File.Exists(ModelPath) && File.Exists(FfmpegPath));
    private string WorkerAssemblyPath => Path.Combine(AppContext.BaseDirectory, "MelbeFen.StemSeparation.Spike.dll");
    private string ModelPath => Path.Combine(_root, "models", "htdemucs_6s.onnx");
    private string FfmpegPath => Path.Combine(
        AppContext.BaseDirectory,
        "ffmpeg",
        OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg");

    /// <summary>
    /// Separates <paramref name="sourcePath"/> into six stems published in <paramref name="outputDirectory"/> by running
    /// this program again with <c>--stem-worker</c>. Cancellation ends the worker's process tree.
    /// </summary>
    public async Task CreateAsync(string sourcePath, string outputDirectory, IProgress<StemCreationProgress>? progress,
        CancellationToken cancellationToken, TimeSpan duration, StemFileFormat format, StemDestinationPolicy destinationPolicy)
    {
        if (!IsAvailable) throw new InvalidOperationException("Stem-separation components are not installed in this build.");
        if (!Enum.IsDefined(format)) throw new ArgumentOutOfRangeException(nameof(format));
        if (!Enum.IsDefined(destinationPolicy)) throw new ArgumentOutOfRangeException(nameof(destinationPolicy));
        cancellationToken.ThrowIfCancellationRequested();
        RetainedWorkspaceId = null;
        CleanupIncomplete = false;
        // Frames are duration times sample rate rounded up; checked arithmetic turns an absurd
        // duration into an OverflowException instead of a wrapped estimate.
        long frames = checked((long)Math.Ceiling(duration.TotalSeconds * Spike.StemSeparator.SampleRate));
        if (checked(frames * Spike.StemMemoryPolicy.BytesPerFrame + Spike.StemMemoryPolicy.SessionReserveBytes) > _reportedMemory())
            throw new InsufficientMemoryException("This track is too long to separate into stems with the memory available.");
        Directory.CreateDirectory(outputDirectory);
        // Disk estimate is 64 bytes per frame for FLAC, 56 otherwise, plus 128 MiB; 1,000,000
        // frames as FLAC need 64,000,000 + 134,217,728 = 198,217,728 bytes.
        AudioStorage.EnsureAvailable(outputDirectory,
            checked(frames * (format == StemFileFormat.Flac ? 64L : 56L) + 128L * 1024 * 1024), "stem storage", _availableSpace);

        var runtime = _runtimeFactory?.Invoke() ?? ApprovedFfmpegRuntime.OpenForExecution(FfmpegPath);
        StemJobWorkspace workspace;
        Process process;
        // A failure creating the workspace disposes only the runtime; a later failure, including
        // the already-running check, disposes the workspace as well.
        try
        {
            workspace = _workspaceFactory(outputDirectory);
            try
            {
                var start = new ProcessStartInfo(_workerPath)
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                // ArgumentList passes each entry as its own argument, so paths with spaces need no
                // quoting; the model hash pair is added only when one was supplied.
                foreach (var argument in (string[])["--stem-worker", "--source", Path.GetFullPath(sourcePath),
                    "--output", Path.GetFullPath(outputDirectory), "--private", workspace.DirectoryPath, "--model", ModelPath,
                    "--ffmpeg", runtime.ExecutablePath, "--format", format.ToString(), "--policy", destinationPolicy.ToString(),
                    .. _modelSha256 is null ? Array.Empty<string>() : ["--model-sha256", _modelSha256]])
                    start.ArgumentList.Add(argument);
                // Starting and recording the job under one lock keeps two calls from both starting
                // a worker.
                lock (_gate)
                {
                    if (_activeJob is not null) throw new InvalidOperationException("Stem creation is already running.");
                    process = _processFactory?.Invoke(start) ?? Process.Start(start)
                        ?? throw new InvalidOperationException("The stem worker could not be started.");
                    _activeJob = (process, runtime, workspace);
                }
            }
            catch
            {
                workspace.Dispose();
                throw;
            }
        }
        catch
        {
            runtime.Dispose();
            throw;
        }

        bool retain = false;
        try
        {
            // Lowering priority is best effort; a process that has exited or can't be changed is
            // ignored.
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            // Standard error is drained concurrently from the start so the worker is not blocked
            // on a full pipe while standard output is read; the task is awaited only after exit.
            var errors = ReadWorkerErrorAsync(process.StandardError, CancellationToken.None);
            // Cancellation kills the process tree, which closes standard output and ends the loop;
            // the reads take no token, so the loop always runs to end of stream.
            using (cancellationToken.Register(() => Stop(process)))
            {
                string? line;
                while ((line = await process.StandardOutput.ReadLineAsync(CancellationToken.None).ConfigureAwait(false)) is not null)
                {
                    if (ParseProgress(line) is { } item) progress?.Report(item);
                }
            }
            // Kills again in case cancellation arrived after the loop ended, then waits up to
            // ExitConfirmation; a worker that still hasn't exited leaves its workspace retained.
            if (cancellationToken.IsCancellationRequested)
            {
                Stop(process);
                using var confirmation = new CancellationTokenSource(ExitConfirmation);
                try { await process.WaitForExitAsync(confirmation.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { retain = true; }
                throw new OperationCanceledException("Stem creation was cancelled.", cancellationToken);
            }
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            var error = (await errors.ConfigureAwait(false)).Trim();
            if (error.Length == 0) error = $"The stem worker ended with exit code {process.ExitCode}.";
            switch (process.ExitCode)
            {
                case 0: return;
                // This exit code says the worker's native side may still be alive, so the
                // workspace is retained.
                case Spike.StemWorkerProgram.NativeExitUnconfirmed: retain = true; throw new IOException(error);
                // ENOSPC / ERROR_DISK_FULL, as AudioStorage.IsDiskFull recognises them.
                case Spike.StemWorkerProgram.DiskFull: throw new IOException(error, OperatingSystem.IsWindows() ? unchecked((int)0x80070070) : 28);
                default: throw new InvalidOperationException(error);
            }
        }
        finally
        {
            // Clearing the job and marking retention under _gate keeps this cleanup from
            // interleaving with Dispose.
            lock (_gate)
            {
                _activeJob = null;
                if (retain) workspace.RetainForPossiblyLiveProcess();
            }
            if (retain) RetainedWorkspaceId = Path.GetFileName(workspace.DirectoryPath);
            workspace.Dispose();
            // True when the workspace directory survived a disposal that was meant to delete it.
            CleanupIncomplete = !retain && Directory.Exists(workspace.DirectoryPath);
            runtime.Dispose();
            process.Dispose();
        }
    }

    // "progress <phase> <completed> <total>" lines of the worker's standard output.
    private static StemCreationProgress? ParseProgress(string line)
    {
        // Needs exactly four single-space-separated tokens and unsigned decimal counts: "progress
        // inference 3 12" gives ("Separating stems", 3, 12), while "progress decode -1 5" or a
        // doubled space gives null and the line is ignored.
        if (line.Split(' ') is not ["progress", var phase, var completed, var total]
            || !int.TryParse(completed, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var done)
            || !int.TryParse(total, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var count))
            return null;
        return new(phase switch
        {
            "decode" => "Decoding audio",
            "inference" => "Separating stems",
            "write" => "Writing stems",
            _ => phase
        }, done, count);
    }

    private static void Stop(Process process)
    {
        // Kills the whole tree; an already-exited or inaccessible process is ignored.
        try { if (!process.HasExited) process.Kill(true); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }

    public void Dispose()
    {
        (Process Process, Core.ApprovedFfmpegLease Runtime, StemJobWorkspace Workspace)? active;
        lock (_gate)
        {
            active = _activeJob; if (active is null) return;
            // Leave the job directory but do not delete or reuse it while liveness is unknown.
            active.Value.Workspace.RetainForPossiblyLiveProcess();
        }
        // Killed outside the lock; CreateAsync's cleanup still runs once its read loop ends.
        Stop(active.Value.Process);
    }

    // Collect bounded content; cancellation is an explicit supervisor path.
    internal static async Task<string> ReadWorkerErrorAsync(System.IO.TextReader source, CancellationToken cancellationToken)
    {
        var text = new System.Text.StringBuilder(MaximumErrorCharacters);
        var buffer = new char[4096]; var overflow = false;
        try
        {
            int read;
            while ((read = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
            {
                // Reading continues past the limit with keep at zero, so the pipe stays drained
                // while only the first MaximumErrorCharacters characters are kept.
                var keep = Math.Min(read, MaximumErrorCharacters - text.Length);
                text.Append(buffer, 0, keep);
                overflow |= keep < read;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (System.IO.IOException) { }
        catch (ObjectDisposedException) { }
        if (overflow)
        {
            const string Marker = "\n[worker error output truncated]";
            // Cuts so the text plus the 32-character marker is exactly the limit: 16,352 + 32 =
            // 16,384.
            text.Length = MaximumErrorCharacters - Marker.Length;
            text.Append(Marker);
        }
        return text.ToString();
    }

    /// <summary>
    /// Deletes the file if present, ignoring IO and access errors.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { } }
}
