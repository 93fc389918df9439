// Stand-in for the Core Audio hardware behind MiniAudioOutput: one virtual output wired to one virtual input.
// What is rendered to the output is mixed on a bus (a memory-mapped file named by MELBEFEN_VIRTUAL_DEVICE_BUS,
// by default one per program run, which the processes it starts inherit, so the isolated capture helper
// hears its parent); the input hears the bus a fixed latency later and a little quieter.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;

namespace MelbeFen.Platform.Mac;

internal sealed class VirtualAudioDevice
{
    public const string OutputId = "melbefen-virtual-output";
    public const string InputId = "melbefen-virtual-input";
    public const int LatencyMilliseconds = 30;
    public const float CaptureGain = 0.7f;

    private const int BusRate = 96_000;
    private const int Slots = BusRate * 2;
    private const int SlotBytes = 16; // bus frame number, left, right

    private const string BusVariable = "MELBEFEN_VIRTUAL_DEVICE_BUS";
    private static readonly ConcurrentDictionary<string, VirtualAudioDevice> Buses = new();
    private readonly MemoryMappedViewAccessor _view;

    private VirtualAudioDevice(MemoryMappedFile file) => _view = file.CreateViewAccessor();

    public static string OutputName => "MelbeFen Virtual Output";

    // A run may name the input "BlackHole …" to send recording through the isolated capture helper.
    public static string InputName =>
        Environment.GetEnvironmentVariable("MELBEFEN_VIRTUAL_INPUT_NAME") is { Length: > 0 } name ? name : "MelbeFen Virtual Input";

    /// <summary>The bus named by MELBEFEN_VIRTUAL_DEVICE_BUS (else this run's own); mapped once per process.</summary>
    public static VirtualAudioDevice Open()
    {
        var path = Environment.GetEnvironmentVariable(BusVariable);
        var own = string.IsNullOrEmpty(path);
        if (own)
        {
            path = Path.Combine(Path.GetTempPath(), $"melbefen-virtual-device-{Environment.ProcessId}.bus");
            Environment.SetEnvironmentVariable(BusVariable, path);
        }
        return Buses.GetOrAdd(Path.GetFullPath(path), path =>
        {
            if (own) AppDomain.CurrentDomain.ProcessExit += (_, _) => File.Delete(path);
            var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            if (stream.Length < (long)Slots * SlotBytes) stream.SetLength((long)Slots * SlotBytes);
            return new VirtualAudioDevice(MemoryMappedFile.CreateFromFile(
                stream, null, (long)Slots * SlotBytes, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false));
        });
    }

    public static long Ticks(long frames, int sampleRate) => (long)((Int128)frames * Stopwatch.Frequency / sampleRate);

    private static long BusFrame(long timestamp) => (long)((Int128)timestamp * BusRate / Stopwatch.Frequency);

    /// <summary>Mixes interleaved frames that sound from <paramref name="startTimestamp"/> on into the output.</summary>
    public void Render(long startTimestamp, float[] samples, int frames, int channels, int sampleRate)
    {
        long origin = BusFrame(startTimestamp);
        for (int frame = 0; frame < frames; ++frame)
        {
            float left = samples[frame * channels], right = channels > 1 ? samples[frame * channels + 1] : left;
            long first = origin + ((long)frame * BusRate + sampleRate - 1) / sampleRate;
            long end = origin + ((long)(frame + 1) * BusRate + sampleRate - 1) / sampleRate;
            for (long slot = first; slot < end; ++slot)
            {
                long position = slot % Slots * SlotBytes;
                bool mixed = _view.ReadInt64(position) == slot;
                _view.Write(position + 8, left + (mixed ? _view.ReadSingle(position + 8) : 0));
                _view.Write(position + 12, right + (mixed ? _view.ReadSingle(position + 12) : 0));
                _view.Write(position, slot);
            }
        }
    }

    /// <summary>Fills interleaved frames that the input recorded from <paramref name="startTimestamp"/> on.</summary>
    public void Capture(long startTimestamp, float[] samples, int frames, int channels, int sampleRate)
    {
        long origin = BusFrame(startTimestamp) - (long)LatencyMilliseconds * BusRate / 1000;
        for (int frame = 0; frame < frames; ++frame)
        {
            long slot = origin + (long)frame * BusRate / sampleRate;
            long position = slot % Slots * SlotBytes;
            float left = 0, right = 0;
            if (_view.ReadInt64(position) == slot)
            {
                left = _view.ReadSingle(position + 8) * CaptureGain;
                right = _view.ReadSingle(position + 12) * CaptureGain;
            }
            if (channels == 1) samples[frame] = (left + right) / 2;
            else
                for (int channel = 0; channel < channels; ++channel)
                    samples[frame * channels + channel] = channel % 2 == 0 ? left : right;
        }
    }
}
