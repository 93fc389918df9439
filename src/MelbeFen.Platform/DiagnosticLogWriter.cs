/*
 * Queues text records from any thread and appends them, one per line, to JSON-lines files from one
 * background loop started in the constructor. Each append holds an exclusive lock file in the log
 * directory, rolls to a numbered file when the current one would exceed the per-file cap, and
 * prunes matching files by age, count and total bytes before writing. Newest rotations of sessions
 * judged live in another process are never deleted. FlushAsync queues a barrier that completes
 * when the loop reaches it, and CompleteAsync closes the queue and returns the loop's task.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.IO;
using System.Globalization;
using System.Diagnostics;
namespace MelbeFen.Platform;

internal sealed class DiagnosticLogWriter
{
	private static readonly UTF8Encoding Utf8 = new(false);
	/// <summary>
	/// Matches generated names: a Pro, Free or Unknown session with an eight-digit date, six-digit
	/// time, process id and optional eight-hex suffix, plus an optional numeric rotation suffix.
	/// </summary>
	private static readonly Regex OwnedName = new(
		"^(?<session>MelbeFenoratory-(?:Pro|Free|Unknown)-(?<date>\\d{8}-\\d{6})-(?<pid>\\d{1,10})(?:-[a-f0-9]{8})?)(?:-(?<rotation>\\d{1,10}))?\\.jsonl$",
		RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
	private readonly Channel<Command> _queue;
	private readonly DiagnosticLogLimits _limits;
	private readonly string _directory;
	private readonly string _initialPath;
	private readonly Action? _beforeWrite;
	private readonly Action<string>? _beforeDelete;
	private readonly Func<DateTimeOffset> _now;
	private string _path;
	private int _sequence;
	private long _enqueued;
	private long _written;
	private long _dropped;
	private long _writeFailures;
	private long _retentionFailures;

	internal DiagnosticLogWriter(
		string initialPath,
		DiagnosticLogLimits? limits = null,
		Action? beforeWrite = null,
		Func<DateTimeOffset>? now = null,
		Action<string>? beforeDelete = null)
	{
		_limits = limits ?? new();
		// FileBytes at least RecordBytes means any accepted record fits an empty file, and
		// TotalBytes at least FileBytes means one full file fits the quota.
		if(_limits.QueueRecords < 1 || _limits.RecordBytes < 1
			|| _limits.FileBytes < _limits.RecordBytes
			|| _limits.Files < 1 || _limits.TotalBytes < _limits.FileBytes || _limits.AgeDays < 1) throw new ArgumentOutOfRangeException(nameof(limits));
		_initialPath = _path = Path.GetFullPath(initialPath);
		// Rotation names are built from this name, and pruning only sees names matching the
		// pattern, so a non-generated name is refused.
		if(!OwnedName.IsMatch(Path.GetFileName(_initialPath))) throw new ArgumentException("A generated diagnostic log name is required.", nameof(initialPath));
		_directory = Path.GetDirectoryName(_path)!;
		_beforeWrite = beforeWrite;
		_beforeDelete = beforeDelete;
		_now = now ?? (() => DateTimeOffset.UtcNow);
		// Because TryWrite never waits, a full queue drops the record; only FlushAsync's
		// WriteAsync waits for space.
		_queue = Channel.CreateBounded<Command>(new BoundedChannelOptions(_limits.QueueRecords)
		{ SingleReader = true, FullMode = BoundedChannelFullMode.Wait, AllowSynchronousContinuations = false });
		Completion = Task.Run(RunAsync);
	}

	internal Task Completion { get; }
	internal string CurrentPath => Volatile.Read(ref _path);
	internal DiagnosticLogCounters Counters => new(
		Interlocked.Read(ref _enqueued), Interlocked.Read(ref _written), Interlocked.Read(ref _dropped),
		Interlocked.Read(ref _writeFailures), Interlocked.Read(ref _retentionFailures));
	internal bool TryWrite(string record)
	{
		// UTF-8 never uses fewer bytes than UTF-16 chars, so the Length test rejects oversized
		// records before counting bytes. With RecordBytes 100, 99 ASCII chars pass with "\n" but
		// are dropped with "\r\n" (101 bytes).
		if(record.Length > _limits.RecordBytes || Utf8.GetByteCount(record + Environment.NewLine) > _limits.RecordBytes || !_queue.Writer.TryWrite(new(record)))
		{ Interlocked.Increment(ref _dropped); return false; }
		Interlocked.Increment(ref _enqueued); return true;
	}
	internal async Task FlushAsync()
	{
		var barrier = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		// A closed queue can no longer take a barrier, so waiting for the loop to drain gives the
		// same guarantee.
		try { await _queue.Writer.WriteAsync(new((string?)null, barrier)).ConfigureAwait(false); }
		catch(ChannelClosedException) { await Completion.ConfigureAwait(false); return; }
		await barrier.Task.ConfigureAwait(false);
	}

	internal Task CompleteAsync()
	{
		_queue.Writer.TryComplete();
		return Completion;
	}

	private async Task RunAsync()
	{
		await foreach(var command in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
		{
			// Commands are handled in order, so a barrier completes only after every earlier
			// record was written or counted as a failure.
			if(command.Barrier is not null){ command.Barrier.TrySetResult(); continue; }
			// A failed record is counted and lost; the loop keeps going.
			try { _beforeWrite?.Invoke(); await AppendAsync(command.Record!).ConfigureAwait(false); Interlocked.Increment(ref _written); }
			catch(Exception) { Interlocked.Increment(ref _writeFailures); }
		}
	}

	private async Task AppendAsync(string record)
	{
		// The lease covers the size check, pruning and write, so writers sharing the directory do
		// not interleave.
		using var ownership = await AcquireStorageLeaseAsync(_directory).ConfigureAwait(false);
		var incoming = Utf8.GetByteCount(record + Environment.NewLine);
		var path = CurrentPath;
		RejectLink(path);
		// Example: FileBytes 1000, existing 950 bytes, incoming 60 gives 1010, so the record goes
		// to the next numbered file.
		if(File.Exists(path) && new FileInfo(path).Length + incoming > _limits.FileBytes)
		{
			path = Path.Combine(_directory, Path.GetFileNameWithoutExtension(_initialPath) + "-" + (++_sequence) + ".jsonl");
			Volatile.Write(ref _path, path);
			RejectLink(path);
		}
		// Incoming bytes are passed so the quota allows for the record about to be written.
		Prune(path, incoming);
		try
		{
			using var output = PrivateDiagnosticStorage.OpenFile(path, FileMode.OpenOrCreate, FileShare.Read);
			output.Position = output.Length;
			using var writer = new StreamWriter(output, Utf8);
			await writer.WriteAsync(record + Environment.NewLine).ConfigureAwait(false);
			await writer.FlushAsync().ConfigureAwait(false);
		}
		catch
		{
			// After a failed write the next record targets a fresh rotation name rather than the
			// same file.
			Volatile.Write(ref _path, Path.Combine(_directory, Path.GetFileNameWithoutExtension(_initialPath) + "-" + (++_sequence) + ".jsonl"));
			throw;
		}
	}

	private void Prune(string current, int incoming)
	{
		// Taking 4097 detects more than 4096 files without enumerating the whole directory.
		var inventory = Directory.EnumerateFiles(_directory, "MelbeFenoratory-*.jsonl").Where(path => OwnedName.IsMatch(Path.GetFileName(path))).Take(4097).ToArray();
		if(inventory.Length > 4096)
		{
			Interlocked.Increment(ref _retentionFailures);
			throw new IOException("Diagnostic retention inventory limit reached.");
		}
		var files = inventory.Select(path => new FileInfo(path))
			.Where(file => (file.Attributes & FileAttributes.ReparsePoint) == 0).ToList();
		// Only the highest rotation of each session is a candidate for protection.
		var protectedFiles = files.GroupBy(file => OwnedName.Match(file.Name).Groups["session"].Value, StringComparer.Ordinal)
			.Select(group => group.OrderByDescending(file => Rotation(file.Name)).First())
			.Where(file => IsForeignLiveSession(file.Name)).Select(file => file.FullName).ToHashSet(StringComparer.Ordinal);
		foreach(var file in files.ToArray().Where(file => file.LastWriteTimeUtc < _now().UtcDateTime.AddDays(-_limits.AgeDays)))
			if(TryDelete(file, protectedFiles)) files.Remove(file);
		var total = files.Sum(file => file.Length);
		var count = files.Count;
		// If the target file does not exist yet it still counts as one file against the Files
		// limit.
		var currentCounted = files.Any(file => string.Equals(file.FullName, current, StringComparison.Ordinal)) ? 0 : 1;
		// Oldest first, with name as tie-break; the current target is never deleted here.
		foreach(var file in files.OrderBy(file => file.LastWriteTimeUtc).ThenBy(file => file.Name, StringComparer.Ordinal))
		{
			if(count + currentCounted <= _limits.Files && total + incoming <= _limits.TotalBytes) break;
			if(string.Equals(file.FullName, current, StringComparison.Ordinal)) continue;
			var size = file.Length;
			if(TryDelete(file, protectedFiles)){ count--; total -= size; }
		}
		// Throwing here stops the write, and the loop counts it as a write failure.
		if(count + currentCounted > _limits.Files || total + incoming > _limits.TotalBytes)
		{
			Interlocked.Increment(ref _retentionFailures);
			throw new IOException("Diagnostic retention quota is unavailable.");
		}
	}

	private static long Rotation(string name)
	{
		// The unsuffixed file ranks as rotation 0, below every numbered rotation.
		return long.TryParse(OwnedName.Match(name).Groups["rotation"].Value, out var value) ? value : 0;
	}

	private bool TryDelete(FileInfo file, HashSet<string> protectedFiles)
	{
		if(protectedFiles.Contains(file.FullName)) return false;
		try
		{
			RejectLink(file.FullName);
			_beforeDelete?.Invoke(file.FullName);
			file.Delete();
			return true;
		}
		catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
		{
			Interlocked.Increment(ref _retentionFailures);
			return false;
		}
	}

	private bool IsForeignLiveSession(string name)
	{
		var match = OwnedName.Match(name);
		var session = match.Groups["session"].Value;
		if(session == Path.GetFileNameWithoutExtension(_initialPath)) return false;
		// A name whose id or time cannot be parsed is treated as live and kept.
		if(!int.TryParse(match.Groups["pid"].Value, out var processId)
			|| !DateTime.TryParseExact(match.Groups["date"].Value, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var expected)) return true;
		try
		{
			using var process = Process.GetProcessById(processId);
			var actual = process.StartTime.ToUniversalTime();
			// A PID reused by a later process starts after the named time; a start up to one
			// second after it, such as 12:00:00.7 for 12:00:00, counts as the same session.
			return actual <= expected.AddSeconds(1);
		}
		catch(Exception ex) when(ex is ArgumentException or InvalidOperationException) { return false; }
		catch(Exception ex) when(ex is System.ComponentModel.Win32Exception or NotSupportedException) { return true; }
	}

	internal static FileStream AcquireStorageLease(string directory)
	{
		// Blocks the calling thread until the lease is taken or the two-second retry window ends.
		return AcquireStorageLeaseAsync(directory).GetAwaiter().GetResult();
	}

	internal static async Task<FileStream> AcquireStorageLeaseAsync(string directory)
	{
		RejectLink(directory);
		PrivateDiagnosticStorage.EnsureDirectory(directory);
		var path = Path.Combine(directory, ".diagnostics-retention.lock");
		RejectLink(path);
		var timer = System.Diagnostics.Stopwatch.StartNew();
		// Retries every 10 ms while another holder has the file; after two seconds the IOException
		// propagates.
		while(true)
		{
			try { return PrivateDiagnosticStorage.OpenFile(path, FileMode.OpenOrCreate, FileShare.None); }
			catch(IOException) when(timer.Elapsed < TimeSpan.FromSeconds(2)) { await Task.Delay(10).ConfigureAwait(false); }
		}
	}

	/// <summary>
	/// A path that does not exist yet is allowed, so new files and directories pass.
	/// </summary>
	private static void RejectLink(string path)
	{
		try
		{
			if((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Diagnostic storage does not follow filesystem links.");
		}
		catch(FileNotFoundException){}
		catch(DirectoryNotFoundException){}
	}

	/// <summary>
	/// A null Record with a Barrier marks a flush request.
	/// </summary>
	private sealed record Command(string? Record, TaskCompletionSource? Barrier = null);
}
