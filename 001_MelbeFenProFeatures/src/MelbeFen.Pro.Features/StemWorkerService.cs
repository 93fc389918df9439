using System.Diagnostics;
using System.Text;
using MelbeFen.Core;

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
    private (Process Process, Core.ApprovedFfmpegLease Runtime, StemJobWorkspace Workspace)? _activeJob;

    public StemWorkerService(string? root = null, string? workerPath = null)
    {
        _root = root ?? Path.Combine(AppContext.BaseDirectory, "stem-separation");
        _workerPath = workerPath ?? Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "MelbeFenoratory Pro.exe");
    }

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

    public void Dispose()
    {
        (Process Process, Core.ApprovedFfmpegLease Runtime, StemJobWorkspace Workspace)? active;
        lock (_gate)
        {
            active = _activeJob; if (active is null) return;
            // Leave the job directory but do not delete or reuse it while liveness is unknown.
            active.Value.Workspace.RetainForPossiblyLiveProcess();
        }
        try { if (!active.Value.Process.HasExited) active.Value.Process.Kill(true); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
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
            text.Length = MaximumErrorCharacters - Marker.Length;
            text.Append(Marker);
        }
        return text.ToString();
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { } }
}
