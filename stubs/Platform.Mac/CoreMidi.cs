// Stand-in for CoreMIDI sources and destinations (there are no MIDI devices here): virtual ports.
// MELBEFEN_MIDI_PORTS names the ports (separated by ';'); each port is both a source and a destination.
// MELBEFEN_MIDI_DIRECTORY holds their files: messages for source "<name>" are read from "<name>.in"
// (a file or FIFO; one message a line, hex bytes such as "90 3C 7F"); messages sent to destination
// "<name>" are appended to "<name>.out" in the same form.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using MelbeFen.Core;

namespace MelbeFen.Platform.Mac;

/// <summary>
/// Each port is both a source and a destination here, so input and output device lists are
/// identical; CoreMIDI lists its sources and destinations separately.
/// </summary>
internal static class VirtualMidiPorts
{
    public static IReadOnlyList<string> Names =>
        (Environment.GetEnvironmentVariable("MELBEFEN_MIDI_PORTS") is { Length: > 0 } names ? names : "MelbeFen Virtual MIDI")
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static string PathOf(uint id, string extension)
    {
        var names = Names;
        if (id >= names.Count) throw new InvalidOperationException($"MIDI port {id} is not available.");
        var directory = Environment.GetEnvironmentVariable("MELBEFEN_MIDI_DIRECTORY") is { Length: > 0 } configured
            ? configured
            : Path.Combine(Path.GetTempPath(), "MelbeFen-MIDI");
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, names[(int)id] + extension);
    }

    public static bool TryParse(string line, uint timestamp, out MidiMessage message)
    {
        message = default;
        var text = line.Trim();
        if (text.Length == 0 || text[0] == '#') return false;
        var bytes = new List<byte>();
        foreach (var part in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!byte.TryParse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)) return false;
            bytes.Add(value);
        }
        // Lines of more than three bytes, such as system exclusive data, are rejected here, though
        // CoreMIDI sources also deliver those.
        if (bytes.Count is 0 or > 3 || bytes[0] < 0x80) return false;
        message = new MidiMessage(bytes[0], bytes.Count > 1 ? bytes[1] : (byte)0, bytes.Count > 2 ? bytes[2] : (byte)0, timestamp);
        return true;
    }
}

public sealed class CoreMidiInput : IDisposable
{
    private FileStream? _stream;
    private Thread? _reader;
    private volatile bool _stopping;

    public event EventHandler<MidiMessage>? MessageReceived;

    public static IReadOnlyList<MidiInputDevice> GetDevices() =>
        VirtualMidiPorts.Names.Select((name, index) => new MidiInputDevice((uint)index, name, null, name, name)).ToArray();

    public void Start(uint deviceId)
    {
        Close();
        var path = VirtualMidiPorts.PathOf(deviceId, ".in");
        // Read-write so that opening a FIFO does not wait for a writer; a regular file is followed from its end.
        var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, 1, FileOptions.None);
        if (stream.CanSeek) stream.Seek(0, SeekOrigin.End);
        _stream = stream;
        _stopping = false;
        _reader = new Thread(() => Read(stream)) { IsBackground = true, Name = "Virtual MIDI input" };
        _reader.Start();
    }

    public void Dispose() => Close();

    private void Close()
    {
        var stream = _stream;
        var reader = _reader;
        if (stream is null) return;
        _stopping = true;
        if (!stream.CanSeek)
        {
            // A FIFO read waits for data: a blank line wakes the reader so it can end.
            try { using var wake = new FileStream(stream.Name, FileMode.Open, FileAccess.Write, FileShare.ReadWrite); wake.WriteByte((byte)'\n'); }
            catch (IOException) { }
        }
        reader?.Join(TimeSpan.FromSeconds(2));
        stream.Dispose();
        _stream = null;
        _reader = null;
    }

    private void Read(FileStream stream)
    {
        var started = Stopwatch.StartNew();
        var buffer = new byte[256];
        var line = new StringBuilder();
        try
        {
            while (!_stopping)
            {
                int read = stream.Read(buffer, 0, buffer.Length);
                if (read == 0) { Thread.Sleep(20); continue; }
                for (int index = 0; index < read && !_stopping; ++index)
                {
                    if (buffer[index] != (byte)'\n') { line.Append((char)buffer[index]); continue; }
                    // Messages are stamped with milliseconds since Start, not with the host-clock
                    // time stamps that CoreMIDI packets carry.
                    if (VirtualMidiPorts.TryParse(line.ToString(), (uint)started.ElapsedMilliseconds, out var message))
                        MessageReceived?.Invoke(this, message);
                    else if (line.ToString().Trim() is { Length: > 0 } text && text[0] != '#')
                        Trace.TraceWarning("Virtual MIDI input ignored the line \"{0}\".", text);
                    line.Clear();
                }
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
        }
    }
}

public sealed class CoreMidiOutput : IDisposable
{
    private StreamWriter? _writer;

    public static IReadOnlyList<MidiOutputDevice> GetDevices() =>
        VirtualMidiPorts.Names.Select((name, index) => new MidiOutputDevice((uint)index, name, null, name, name)).ToArray();

    public void Open(uint deviceId)
    {
        Dispose();
        _writer = new StreamWriter(new FileStream(VirtualMidiPorts.PathOf(deviceId, ".out"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
    }

    public void Send(IReadOnlyList<MidiMessage> messages)
    {
        var writer = _writer ?? throw new InvalidOperationException("Open a MIDI output before sending data.");
        foreach (var message in messages)
            writer.Write($"{message.Status:X2} {message.Data1:X2} {message.Data2:X2}\n");
        writer.Flush();
    }

    public void Dispose()
    {
        _writer?.Dispose();
        _writer = null;
    }
}
