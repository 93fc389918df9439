/*
 * Keeps a single owning process per Windows user and data folder. Enter hashes the absolute,
 * upper-cased data-folder path into a scope, and that scope names both a session-local mutex and a
 * pipe. The process that creates the mutex becomes the owner. Any later process connects to the
 * pipe, sends its arguments and working directory as length-prefixed JSON, and turns the reply
 * into an exit code. The owner must call Start with an admit callback. ListenAsync then accepts
 * connections and hands each to AnswerAsync, which registers a waiter in _delivering, asks admit,
 * and for "queued" waits for Complete, StopAdmission or a timeout.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelbeFen.Platform;

namespace MelbeFen.Desktop;

/// <summary>
/// Keeps one Pro process per Windows user and data folder. The first process owns a named pipe;
/// a later process hands its files to the owner over that pipe and ends.
/// </summary>
internal sealed class WindowsOpenWithHost : IDisposable
{
    /// <summary>
    /// The largest length prefix ReadMessage accepts, 262,144 bytes. A negative or larger prefix is
    /// rejected before any body buffer is allocated.
    /// </summary>
    private const int MaximumMessageBytes = 256 * 1024;
    /// <summary>
    /// How long AnswerAsync waits for Complete after admit has answered "queued". When it elapses,
    /// WaitAsync throws TimeoutException, which is logged, and no reply is written. The sender's
    /// ReadMessage then hits the end of the stream, an IOException, and it reports that the owner
    /// did not respond.
    /// </summary>
    private static readonly TimeSpan ClientTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Created already owned in Enter and held until Dispose; while it exists, later processes hand
    /// over instead of starting.
    /// </summary>
    private readonly Mutex _ownership;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Senders waiting for their queued request to be opened, keyed by request id. Every access
    /// happens under a lock on this dictionary, and that lock also guards _admissionStopped.
    /// </summary>
    private readonly Dictionary<Guid, TaskCompletionSource> _delivering = new();
    private Func<OpenWithRequest, CancellationToken, Task<string>>? _admit;
    private bool _admissionStopped;

    private WindowsOpenWithHost(Mutex ownership, string pipeName, OpenWithRequest? initialRequest)
    {
        _ownership = ownership;
        _pipeName = pipeName;
        InitialRequest = initialRequest;
    }

    /// <summary>
    /// Stays null when OpenWithRequest.Create throws one of the exceptions caught in Enter, so a
    /// bad command line does not stop the owner from starting.
    /// </summary>
    internal OpenWithRequest? InitialRequest { get; }

    /// <summary>
    /// Returns the host when this process is the owner; otherwise hands the arguments to the owner,
    /// sets <paramref name="exitCode"/> and returns null.
    /// </summary>
    internal static WindowsOpenWithHost? Enter(string applicationDataDirectory, string[] args, Action<string> showFailure, out int exitCode)
    {
        // The path is made absolute and upper-cased before hashing, so spellings that differ only
        // in case or in relative form give the same scope. Only the first 32 hex digits of the
        // SHA-256 are kept.
        var scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(applicationDataDirectory).ToUpperInvariant())))[..32];
        // The Local\ prefix limits the name to the current session. The out value is true only for
        // the process that created the mutex, which then holds it from the start.
        var mutex = new Mutex(true, @"Local\MelbeFen-Pro-" + scope, out var owner);
        var pipeName = "MelbeFen-Pro-" + scope;
        if (owner)
        {
            exitCode = 0;
            OpenWithRequest? request = null;
            try { request = OpenWithRequest.Create(args, null); }
            catch (Exception error) when (error is IOException or InvalidDataException or ArgumentException) { }
            return new WindowsOpenWithHost(mutex, pipeName, request);
        }
        // A non-owner never held the mutex, so it only closes its handle before handing over.
        mutex.Dispose();
        exitCode = HandOver(pipeName, args, showFailure);
        return null;
    }

    private static int HandOver(string pipeName, string[] args, Action<string> showFailure)
    {
        try
        {
            // With CurrentUserOnly, connecting to a pipe of another user fails. Connect throws
            // TimeoutException after 10 seconds, and the catch below turns that into the
            // not-responding message.
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect((int)TimeSpan.FromSeconds(10).TotalMilliseconds);
            var message = JsonSerializer.SerializeToUtf8Bytes(new HandOverMessage(args, Environment.CurrentDirectory));
            WriteMessage(pipe, message);
            var answer = Encoding.UTF8.GetString(ReadMessage(pipe));
            // "queued" and "completed" both give exit code 0. Every other reply, including an
            // empty one, shows a message and gives 1.
            switch (answer)
            {
                case "queued":
                case "completed":
                    return 0;
                case "busy":
                    showFailure("MelbeFenoratory Pro is busy opening other files. Try again in a moment.");
                    return 1;
                case "closing":
                    showFailure("MelbeFenoratory Pro is closing. Open the files again after it has closed.");
                    return 1;
                default:
                    showFailure("MelbeFenoratory Pro could not accept these files.");
                    return 1;
            }
        }
        catch (Exception error) when (error is IOException or TimeoutException or UnauthorizedAccessException or JsonException)
        {
            showFailure("MelbeFenoratory Pro is already running but did not respond. Close it and try again.");
            return 1;
        }
    }

    /// <summary>Starts answering later processes; <paramref name="admit"/> returns "queued", "busy" or "closing".</summary>
    internal void Start(Func<OpenWithRequest, CancellationToken, Task<string>> admit)
    {
        // Start may run only once. _admit must be set before the listener starts, because
        // AnswerAsync calls it with the null-forgiving operator.
        if (_admit is not null) throw new InvalidOperationException("The open-with host has already started.");
        _admit = admit;
        // The listener runs in the background until Dispose cancels _stop.
        _ = Task.Run(ListenAsync);
    }

    /// <summary>Reports that a queued request has been opened; its sender may end.</summary>
    internal void Complete(Guid id)
    {
        // The entry is removed under the lock, so a second Complete for the same id, or one after
        // StopAdmission, does nothing.
        lock (_delivering)
        {
            if (_delivering.Remove(id, out var delivered)) delivered.TrySetResult();
        }
    }

    /// <summary>Refuses further requests and releases every sender still waiting.</summary>
    internal void StopAdmission()
    {
        lock (_delivering)
        {
            // The flag is set under the same lock that AnswerAsync checks. A request either sees
            // it and is answered "closing", or it has already registered and is released here.
            _admissionStopped = true;
            // A released sender whose request was "queued" is answered "completed", because
            // AnswerAsync cannot tell this release from Complete.
            foreach (var delivered in _delivering.Values) delivered.TrySetResult();
            _delivering.Clear();
        }
    }

    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                // A new server instance is created for each connection, so a slow answer does not
                // block the next client. The Asynchronous option lets _stop cancel
                // WaitForConnectionAsync.
                pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (IOException error)
            {
                // On an IOException the loop logs, waits one second and tries again; cancellation
                // during the wait ends it.
                SupportDiagnostics.Warning("application.open-with-listen-failed", "Could not wait for files from another instance.", error);
                try { await Task.Delay(1000, _stop.Token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
                continue;
            }
            // Each connection is answered on its own task, so the loop can accept the next one at
            // once. AnswerAsync owns the pipe and disposes it.
            _ = Task.Run(() => AnswerAsync(pipe));
        }
    }

    private async Task AnswerAsync(NamedPipeServerStream pipe)
    {
        using (pipe)
        {
            try
            {
                // Malformed JSON, a null message or an oversized length prefix all end in the
                // catch below, which logs and closes the pipe without a reply.
                var message = JsonSerializer.Deserialize<HandOverMessage>(ReadMessage(pipe))
                    ?? throw new InvalidDataException("Empty open-with message.");
                var request = OpenWithRequest.Create(message.Arguments ?? [], message.WorkingDirectory);
                TaskCompletionSource? delivered = null;
                string answer;
                lock (_delivering)
                {
                    // An empty answer means admission is still open. The waiter is registered
                    // before admit runs, so a Complete for this id always finds it.
                    answer = _admissionStopped ? "closing" : "";
                    if (answer.Length == 0)
                    {
                        // Continuations run asynchronously, so TrySetResult called inside a lock
                        // in Complete or StopAdmission does not resume this method while that lock
                        // is held.
                        delivered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        _delivering[request.Id] = delivered;
                    }
                }
                if (delivered is not null)
                {
                    // Any answer other than "queued", such as "busy" or "closing", is sent back at
                    // once without waiting.
                    answer = await _admit!(request, _stop.Token).ConfigureAwait(false);
                    if (answer == "queued")
                    {
                        // The wait ends on Complete or StopAdmission. After ClientTimeout, or when
                        // Dispose cancels _stop, it throws instead, and no reply is written.
                        await delivered.Task.WaitAsync(ClientTimeout, _stop.Token).ConfigureAwait(false);
                        answer = "completed";
                    }
                    // The entry is removed whatever the answer was; if Complete already removed
                    // it, this does nothing.
                    lock (_delivering) _delivering.Remove(request.Id);
                }
                WriteMessage(pipe, Encoding.UTF8.GetBytes(answer));
            }
            catch (Exception error) when (error is IOException or InvalidDataException or JsonException or ArgumentException
                or TimeoutException or OperationCanceledException)
            {
                SupportDiagnostics.Warning("application.open-with-request-failed", "Files from another instance could not be accepted.", error);
            }
        }
    }

    /// <summary>
    /// Frames a message as a 4-byte length in this machine's byte order followed by the body.
    /// ReadMessage reads the same layout, and both ends run on the same machine.
    /// </summary>
    private static void WriteMessage(Stream pipe, byte[] message)
    {
        pipe.Write(BitConverter.GetBytes(message.Length));
        pipe.Write(message);
        pipe.Flush();
    }

    private static byte[] ReadMessage(Stream pipe)
    {
        var header = new byte[4];
        // ReadExactly throws EndOfStreamException when the other end closes before the whole
        // header or body has arrived.
        pipe.ReadExactly(header);
        var length = BitConverter.ToInt32(header);
        if (length < 0 || length > MaximumMessageBytes) throw new InvalidDataException("Open-with message is too large.");
        var body = new byte[length];
        pipe.ReadExactly(body);
        return body;
    }

    public void Dispose()
    {
        // Waiters are released and admission is closed first, then the listener is cancelled. The
        // mutex is released last, so a new process can become owner only after this one has
        // stopped admitting.
        StopAdmission();
        _stop.Cancel();
        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex,
        // for example when Dispose runs on a different thread from Enter. The handle is closed
        // either way.
        try { _ownership.ReleaseMutex(); } catch (ApplicationException) { }
        _ownership.Dispose();
    }

    /// <summary>
    /// The JSON sent by HandOver and read by AnswerAsync; either field may be null, and null
    /// arguments become an empty array.
    /// </summary>
    private sealed record HandOverMessage(string[]? Arguments, string? WorkingDirectory);
}

/// <summary>Shows a start-up failure before any window exists (Windows message box).</summary>
internal static class WindowsStartupFailure
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "MessageBoxW")]
    private static extern int MessageBox(IntPtr owner, string text, string caption, uint type);

    /// <summary>
    /// Logs the message, then shows it. On Windows this is a modal box with no owner window; on
    /// other systems the message goes to standard error.
    /// </summary>
    internal static void Show(string message)
    {
        SupportDiagnostics.Warning("application.startup-handover-failed", message);
        if (OperatingSystem.IsWindows()) MessageBox(IntPtr.Zero, message, "MelbeFenoratory Pro", 0x10);
        else Console.Error.WriteLine(message);
    }
}
