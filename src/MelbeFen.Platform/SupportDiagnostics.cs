/*
 * Records diagnostic events as JSON lines and packages recent logs into a zipped support bundle.
 * Initialize sets the edition, version, a new session ID and a log file under a "logs" directory,
 * then creates the DiagnosticLogWriter. Write turns each event into a line through
 * DiagnosticPrivacy and hands it to that writer, swallowing any error and always returning the
 * event ID. The path properties, Write and PrepareSupportBundle first call EnsureInitialized,
 * which sets up an "Unknown" session when none exists yet. PrepareSupportBundle flushes the
 * writer, then under Gate reads the newest log files, sanitizes each line again and zips them with
 * metadata.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace MelbeFen.Platform;

public enum DiagnosticSeverity
{
    Information,
    Warning,
    Failure
}

public static class SupportDiagnostics
{
    /// <summary>
    /// Serializes Initialize and bundle preparation; Write, FlushAsync and Shutdown read _writer
    /// without taking it.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static string? _logDirectory;
    private static string? _logPath;
    /// <summary>
    /// Replaced on each Initialize after the previous writer has been completed.
    /// </summary>
    private static
    DiagnosticLogWriter? _writer;
    /// <summary>
    /// A 0/1 flag set through Interlocked.Exchange, so the process-wide handlers attach once across
    /// repeated Initialize calls.
    /// </summary>
    private static int _exceptionHandlersRegistered;
    private static string _edition = "Unknown";
    private static string _version = "Unknown";
    /// <summary>
    /// A 32-hex-digit GUID without hyphens, regenerated by each Initialize; its first 8 characters
    /// go into the log file name.
    /// </summary>
    private static string _sessionId = Guid.NewGuid().ToString("N");

    public static string? LogDirectory { get { EnsureInitialized(); return _logDirectory; } }
    /// <summary>
    /// Prefers the writer's own current path and falls back to the path computed at initialization.
    /// </summary>
    public static string? CurrentLogPath { get { EnsureInitialized(); return _writer?.CurrentPath ?? _logPath; } }

    public static void Initialize(string edition, string version, string? applicationDataDirectory = null)
    {
        lock (Gate)
        {
            // Drains the old writer into its file before a new file and writer take its place;
            // this blocks while the lock is held.
            _writer?.CompleteAsync().GetAwaiter().GetResult();
            // Null arguments become empty strings before DiagnosticPrivacy processes them, and the
            // edition result is also used in the file name.
            _edition = DiagnosticPrivacy.Edition(edition ?? "");
            _version = DiagnosticPrivacy.Version(version ?? "");
            _sessionId = Guid.NewGuid().ToString("N");
            _logDirectory = Path.Combine(applicationDataDirectory ?? DesktopPlatformPaths.GetApplicationDataDirectory(), "logs");
            // The name has the form MelbeFenoratory-<edition>-<UTC yyyyMMdd-HHmmss>-<process
            // ID>-<8 session characters>.jsonl, so every session gets its own file.
            _logPath = Path.Combine(_logDirectory, $"MelbeFenoratory-{_edition}-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}-{_sessionId[..8]}.jsonl");
            _writer = new DiagnosticLogWriter(_logPath, null, null, null, null);
        }
        // Runs after the lock is released; the start event below goes through Write, where
        // EnsureInitialized now sees _logPath set and does not initialize again.
        RegisterExceptionHandlers();
        Information("application.start", "Application diagnostic session started.", new
        {
            edition = _edition,
            version = _version,
            processId = Environment.ProcessId,
            operatingSystem = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsLinux() ? "Linux" : "Other",
            kernelVersion = Environment.OSVersion.Version.ToString(),
            architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
            runtime = ".NET " + Environment.Version
        });
    }

    public static void Information(string eventName, string message, object? data = null) => Write(DiagnosticSeverity.Information, eventName, message, null, data);
    public static void Warning(string eventName, string message, object? data = null) => Write(DiagnosticSeverity.Warning, eventName, message, null, data);
    public static void Warning(string eventName, string message, Exception exception, object? data = null) => Write(DiagnosticSeverity.Warning, eventName, message, exception, data);
    /// <summary>
    /// Returns the event ID, so a caller can show a reference to the recorded failure.
    /// </summary>
    public static string Failure(string eventName, string message, Exception? exception = null, object? data = null) => Write(DiagnosticSeverity.Failure, eventName, message, exception, data);

    public static string Write(DiagnosticSeverity severity, string eventName, string message, Exception? exception = null, object? data = null)
    {
        // The ID is created before the try block, so it is returned even when serializing or
        // writing fails.
        var id = Guid.NewGuid().ToString("N");
        try
        {
            EnsureInitialized();
            var line = DiagnosticPrivacy.Serialize(severity, eventName, id, _sessionId, exception, data);
            _writer?.TryWrite(line);
        }
        catch (Exception) { }
        return id;
    }

    public static void CreateSupportBundle(string destinationPath) => PrepareSupportBundle().Save(destinationPath);

    public static SupportBundlePreview PrepareSupportBundle()
    {
        EnsureInitialized();
        // Flushes before the snapshot so that the current session's pending lines are on disk when
        // the files are read.
        FlushAsync().GetAwaiter().GetResult();
        lock (Gate)
        {
        using var output = new MemoryStream();
        // leaveOpen is true because the archive must be disposed, which finishes the zip, before
        // output.ToArray is read.
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            // skipped is overwritten by CaptureLogSnapshots' out value and then keeps counting
            // dropped files and records for the manifest.
            int logFiles = 0, skipped = 0;
            foreach (var log in CaptureLogSnapshots(_logDirectory, out skipped))
            {
                string? text;
                try
                {
                    var bytes = log.Bytes;
                    int offset = 0, length = bytes.Length;
                    // A truncated tail starts mid-line, so the part before the first newline is
                    // dropped, and a part after the last newline as well. For "ab\ncd\nef": offset
                    // 3, length 6, kept text "cd\n", skipped +2; with no newline at all the whole
                    // snapshot is dropped.
                    if (log.Truncated)
                    {
                        offset = Array.IndexOf(bytes, (byte)'\n') + 1;
                        skipped++;
                        if (offset == 0) continue;
                        length = Array.LastIndexOf(bytes, (byte)'\n') + 1;
                        if (length < bytes.Length) skipped++;
                    }
                    // The decoder throws on invalid UTF-8, and the catch below then skips the
                    // whole file; a leading BOM character is stripped.
                    text = new UTF8Encoding(false, true).GetString(bytes, offset, length - offset).TrimStart('\uFEFF');
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DecoderFallbackException)
                {
                    skipped++;
                    continue;
                }
                // Entries are numbered only for files that decoded, as session-01.jsonl,
                // session-02.jsonl and so on.
                using var writer = new StreamWriter(archive.CreateEntry($"logs/session-{++logFiles:D2}.jsonl", CompressionLevel.Optimal).Open());
                using var reader = new StringReader(text);
                // A line is kept only if it is at most 32768 characters and parses with nesting
                // depth 32 or less; it is then rewritten through SanitizeLegacy, and every other
                // line increments skipped.
                while (reader.ReadLine() is { } line)
                    if (line.Length <= 32768)
                        try { using var document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 32 }); writer.WriteLine(DiagnosticPrivacy.SanitizeLegacy(document.RootElement)); }
                        catch (Exception ex) when (ex is JsonException or InvalidDataException) { skipped++; }
                    else skipped++;
            }
            WriteEntry(archive, "support-info.json", JsonSerializer.Serialize(new
            {
                createdAtUtc = DateTimeOffset.UtcNow,
                edition = _edition,
                version = _version,
                sessionId = _sessionId,
                operatingSystem = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsLinux() ? "Linux" : "Other",
                kernelVersion = Environment.OSVersion.Version.ToString(),
                hostArchitecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
                processArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
                runtime = ".NET " + Environment.Version
            }, JsonOptions));
            WriteEntry(archive, "README.txt",
                "This private bundle contains privacy-projected technical diagnostics and system/runtime metadata. Free-form messages, paths, filenames, device/account/license information and credentials are omitted. No audio, playlists, preferences or license files are included. Review before manually submitting; nothing is sent automatically.");
            // counters is null when no writer exists.
            WriteEntry(archive, "bundle-manifest.json", JsonSerializer.Serialize(new
            {
                schemaVersion = 1,
                logFileCount = logFiles,
                skippedRecordCount = skipped,
                truncated = false,
                counters = _writer?.Counters,
                includedCategories = new[] { "timestampUtc", "random diagnostic event/session IDs", "severity", "approved event category", "safe exception category", "allowlisted technical counters", "system/runtime metadata" }
            }, JsonOptions));
        }
        // Read after the archive's using block has ended, so the bytes form a complete zip.
        return new SupportBundlePreview(output.ToArray());
        }
    }

    /// <summary>
    /// Truncated is true when the read began after the start of the file.
    /// </summary>
    private sealed record LogSnapshot(byte[] Bytes, bool Truncated);

    /// <summary>
    /// Returns tail snapshots of at most ten log files, counting every file it passes over or fails
    /// on in skipped.
    /// </summary>
    private static List<LogSnapshot> CaptureLogSnapshots(string? directory, out int skipped)
    {
        skipped = 0; var result = new List<LogSnapshot>();
        // A null directory fails Directory.Exists, so the result is an empty list.
        if (!Directory.Exists(directory)) return result;
        try
        {
            // The lease from the writer is held for the whole enumeration and read, and released
            // on return.
            using var _ = DiagnosticLogWriter.AcquireStorageLease(directory);
            // Only Pro and Free file names qualify; taking 4097 reveals an overflow beyond 4096
            // without listing every file, and the overflow counts as a single skip.
            var all = Directory.EnumerateFiles(directory, "MelbeFenoratory-*.jsonl").Where(
                path => Path.GetFileName(path).StartsWith("MelbeFenoratory-Pro-", StringComparison.Ordinal)
                    || Path.GetFileName(path).StartsWith("MelbeFenoratory-Free-", StringComparison.Ordinal))
                .Take(4097).ToArray();
            if (all.Length > 4096) skipped++;
            var dated = new List<(string Path, DateTime Modified)>();
            foreach (var path in all.Take(4096))
            {
                // Reparse points such as symbolic links are skipped, as are files whose attributes
                // or times cannot be read.
                try { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { skipped++; continue; } dated.Add((path, File.GetLastWriteTimeUtc(path))); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { skipped++; }
            }
            // Keeps the ten files with the latest UTC write times.
            foreach (var log in dated.OrderByDescending(item => item.Modified).Take(10))
            {
                try
                {
                    // The sharing flags let a live writer keep writing to or deleting the file
                    // while it is read.
                    using var stream = PrivateDiagnosticStorage.OpenFile(log.Path, FileMode.Open, FileShare.Read | FileShare.Write | FileShare.Delete, null);
                    // Reads at most the last 2 MiB: a 5,000,000-byte file starts at 2,902,848 and
                    // is flagged truncated, while a smaller file is read whole.
                    long length = stream.Length, offset = Math.Max(0, length - 2 * 1024 * 1024); stream.Position = offset;
                    // If the file shrinks during the read, ReadExactly throws
                    // EndOfStreamException, an IOException, and the file is counted as skipped.
                    var bytes = new byte[length - offset]; stream.ReadExactly(bytes); result.Add(new LogSnapshot(bytes, offset > 0));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { skipped++; }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { skipped++; }
        return result;
    }

    /// <summary>
    /// Task.Run moves the blocking flush, file reads and zip work off the caller's thread.
    /// </summary>
    public static Task CreateSupportBundleAsync(string destinationPath) => Task.Run(() => CreateSupportBundle(destinationPath));
    public static Task<SupportBundlePreview> PrepareSupportBundleAsync() => Task.Run(PrepareSupportBundle);
    /// <summary>
    /// Does not initialize; with no writer it returns a completed task.
    /// </summary>
    public static Task FlushAsync() => _writer?.FlushAsync() ?? Task.CompletedTask;
    internal static DiagnosticLogCounters? LoggingCounters => _writer?.Counters;

    public static void Shutdown()
    {
        // Reads the current writer once, without the lock, and leaves it in place after completing
        // it.
        var writer = _writer;
        if (writer is null) return;
        try { writer.CompleteAsync().WaitAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult(); }
        catch (TimeoutException)
        {
            // A process that cannot persist diagnostics within the bounded shutdown window still
            // honours its termination. Losing the last events is preferable to an unkillable process.
        }
    }

    private static void RegisterExceptionHandlers()
    {
        // Exchange returns the previous value, so only the first caller gets past this check.
        if (Interlocked.Exchange(ref _exceptionHandlersRegistered, 1) != 0) return;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Failure("application.unhandled-exception", "Application encountered an unhandled exception.", args.ExceptionObject as Exception, new { isTerminating = args.IsTerminating });
            // A terminating crash drains the writer, within Shutdown's bounded wait, so the
            // failure event can reach disk.
            if (args.IsTerminating) Shutdown();
        };
        TaskScheduler.UnobservedTaskException += (_, args) => Failure("application.unobserved-task-exception", "Background task failed without an observer.", args.Exception);
    }

    private static void EnsureInitialized()
    {
        // A lazy default session uses "Unknown" for edition and version and the default
        // application data directory.
        if (_logPath is null) Initialize("Unknown", "Unknown");
    }

    private static void WriteEntry(ZipArchive archive, string name, string content)
    { using var writer = new StreamWriter(archive.CreateEntry(name, CompressionLevel.Optimal).Open()); writer.Write(content); }
}
