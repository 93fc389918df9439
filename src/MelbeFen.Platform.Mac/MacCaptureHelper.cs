using System.Text.Json;
using MelbeFen.Audio.SoundTouch;

namespace MelbeFen.Platform.Mac;

/// <summary>
/// The helper process behind <c>--mac-capture-helper</c>: captures the configured input and writes its
/// packets to stdout for <see cref="IsolatedMiniAudioCapture"/>, until stdin closes or reads "stop".
/// Arguments: <c>--configuration &lt;AudioDeviceConfiguration as JSON&gt;</c>. Each stdout record is
/// little-endian: 'P', sample rate, channels, start timestamp, timestamp frequency, sample count, the
/// float samples; the last is 'S' and a failure message ("" when capture ended normally).
/// </summary>
public static class MacCaptureHelper
{
    internal const string Switch = "--mac-capture-helper";
    internal const string StopCommand = "stop";
    private const string ConfigurationArgument = "--configuration";
    private const byte PacketRecord = (byte)'P';
    private const byte StoppedRecord = (byte)'S';

    /// <summary>
    /// RunAsync checks for exactly the two arguments that follow Switch. Both sides use default
    /// JSON options, so property names match.
    /// </summary>
    internal static IEnumerable<string> Arguments(AudioDeviceConfiguration configuration) =>
        [Switch, ConfigurationArgument, JsonSerializer.Serialize(configuration)];

    public static async Task<int> RunAsync(string[] args)
    {
        AudioDeviceConfiguration configuration;
        try
        {
            // Exit code 2 for bad arguments; no records are written.
            if (args.Length != 2 || args[0] != ConfigurationArgument) throw new ArgumentException("Expected --configuration <json>.");
            configuration = (JsonSerializer.Deserialize<AudioDeviceConfiguration>(args[1]) ?? throw new ArgumentException("The configuration is empty.")).Validate();
        }
        catch (Exception exception) when (exception is ArgumentException or JsonException)
        {
            await Console.Error.WriteLineAsync("MelbeFen capture helper: " + exception.Message);
            return 2;
        }

        await using var stdout = Console.OpenStandardOutput();
        using var writer = new BinaryWriter(stdout);
        var gate = new object();
        // Continuations run asynchronously, so the capture thread raising CaptureStopped does not
        // run the rest of this method.
        var stopped = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var capture = new MiniAudioOutput(configuration, requestLoopbackCapture: true);
        // The gate keeps packet writes and the final 'S' record from interleaving.
        capture.CaptureData += (_, packet) => { lock (gate) WritePacket(writer, packet); };
        // TrySetResult, so a repeated stop event does not throw.
        capture.CaptureStopped += (_, stoppedArgs) => stopped.TrySetResult(stoppedArgs.Exception);
        capture.StartCapture();

        // Completes on a "stop" line or when stdin ends, which also happens if the parent exits.
        var parentDone = Task.Run(async () =>
        {
            using var input = new StreamReader(Console.OpenStandardInput());
            while (await input.ReadLineAsync() is { } line)
                if (line.Trim() == StopCommand) return;
        });
        // Stops on whichever comes first: the parent or the capture ending by itself.
        await Task.WhenAny(parentDone, stopped.Task);
        capture.StopCapture();
        // If no stop is reported within 5 s, a TimeoutException leaves before the 'S' record is
        // written.
        var failure = await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5));
        try
        {
            lock (gate)
            {
                writer.Write(StoppedRecord);
                writer.Write(failure?.Message ?? "");
                writer.Flush();
            }
        }
        catch (IOException)
        {
            // The parent has gone; nobody is left to tell.
        }
        // Exit code 1 after a capture failure whose message is already in the 'S' record.
        return failure is null ? 0 : 1;
    }

    private static void WritePacket(BinaryWriter writer, AudioCapturePacket packet)
    {
        writer.Write(PacketRecord);
        writer.Write(packet.SampleRate);
        writer.Write(packet.Channels);
        writer.Write(packet.StartTimestamp);
        writer.Write(packet.TimestampFrequency);
        // Sample count as Int32, then 4 bytes per sample. Example: 960 samples make a
        // 1+4+4+8+8+4+3840 = 3869-byte record.
        writer.Write(packet.Samples.Length);
        foreach (var sample in packet.Samples) writer.Write(sample);
        // Flushed per packet so the parent receives it without delay.
        writer.Flush();
    }

    /// <summary>Reads one record: a packet, or null and the helper's failure message ("" for a normal end).</summary>
    internal static AudioCapturePacket? ReadRecord(BinaryReader reader, out string? failure)
    {
        failure = null;
        // At end of stream, ReadByte throws EndOfStreamException.
        switch (reader.ReadByte())
        {
            case PacketRecord:
                int sampleRate = reader.ReadInt32(), channels = reader.ReadInt32();
                long startTimestamp = reader.ReadInt64(), timestampFrequency = reader.ReadInt64();
                var samples = new float[reader.ReadInt32()];
                for (int index = 0; index < samples.Length; ++index) samples[index] = reader.ReadSingle();
                return new AudioCapturePacket(samples, sampleRate, channels, startTimestamp, timestampFrequency);
            case StoppedRecord:
                // BinaryReader.ReadString matches the length-prefixed UTF-8 of
                // BinaryWriter.Write(string).
                failure = reader.ReadString();
                return null;
            default:
                throw new InvalidDataException("The capture helper wrote an unknown record.");
        }
    }
}
