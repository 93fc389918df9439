using System.Diagnostics;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Core;
using MelbeFen.Platform.Mac;
using NAudio.Wave;

namespace MelbeFen.Tests.Platform.Mac;

[CollectionDefinition(nameof(MacPlatformTests), DisableParallelization = true)]
public sealed class MacPlatformCollection;

// The virtual device and MIDI ports are chosen by environment settings: run alone, on a private bus and folder.
[Collection(nameof(MacPlatformTests))]
public sealed class MacPlatformTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("melbefen-mac-").FullName;

    public MacPlatformTests()
    {
        Environment.SetEnvironmentVariable("MELBEFEN_VIRTUAL_DEVICE_BUS", Path.Combine(_folder, "device.bus"));
        Environment.SetEnvironmentVariable("MELBEFEN_MIDI_DIRECTORY", _folder);
        Environment.SetEnvironmentVariable("MELBEFEN_MIDI_PORTS", "Pads;Faders");
    }

    public void Dispose()
    {
        foreach (var name in new[] { "MELBEFEN_VIRTUAL_DEVICE_BUS", "MELBEFEN_MIDI_DIRECTORY", "MELBEFEN_MIDI_PORTS" })
            Environment.SetEnvironmentVariable(name, null);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task ClickPlayedOnTheOutputIsCapturedOneDeviceLatencyLaterAndQuieter()
    {
        var configuration = new AudioDeviceConfiguration(SampleRate: 48_000, BufferMilliseconds: 20);
        const int clickFrame = 4_800;
        var click = new ClickProvider(configuration.SampleRate, clickFrame, 0.5f);
        // The click's first read stamps the reference time: compile Read beforehand so that stamp is not late.
        new ClickProvider(configuration.SampleRate, clickFrame, 0.5f).Read(new float[2], 0, 2);
        var packets = new List<AudioCapturePacket>();
        IAudioOutput playback = new MiniAudioOutputFactory().Create(configuration);
        IAudioOutput input = new MiniAudioOutput(configuration, requestLoopbackCapture: true);
        var capture = (IAudioCaptureEndpoint)input;
        capture.CaptureData += (_, packet) => { lock (packets) packets.Add(packet); };
        try
        {
            capture.StartCapture();
            await Task.Delay(100);
            playback.Initialize(click);
            playback.Play();
            await Task.Delay(500);
        }
        finally
        {
            capture.StopCapture();
            playback.Dispose();
            input.Dispose();
        }

        lock (packets)
        {
            var heard = packets.SelectMany(packet => Enumerable.Range(0, packet.Frames).Select(frame => (
                Timestamp: packet.StartTimestamp + (long)((double)frame / packet.SampleRate * packet.TimestampFrequency),
                Level: packet.Samples[frame * packet.Channels])))
                .First(sample => sample.Level > 0.1f);
            var sounded = click.FirstReadTimestamp + (long)((double)clickFrame / configuration.SampleRate * Stopwatch.Frequency);
            var delayMilliseconds = (heard.Timestamp - sounded) * 1000.0 / Stopwatch.Frequency;
            Assert.InRange(delayMilliseconds, VirtualAudioDevice.LatencyMilliseconds - 1, VirtualAudioDevice.LatencyMilliseconds + 1);
            Assert.InRange(heard.Level, 0.25f, 0.49f);
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task MessageLineWrittenToTheInputArrivesAsMidiMessage(bool fifo)
    {
        var port = CoreMidiInput.GetDevices().Single(device => device.Name == "Faders");
        var path = Path.Combine(_folder, "Faders.in");
        if (fifo) Process.Start("mkfifo", [path])!.WaitForExit();
        var received = new TaskCompletionSource<MidiMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var input = new CoreMidiInput();
        input.MessageReceived += (_, message) => received.TrySetResult(message);
        input.Start(port.Id);

        await File.AppendAllTextAsync(path, "# ignored\nb0 07 64\n");

        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((0xB0, 0x07, 0x64), (message.Status, message.Data1, message.Data2));
    }

    private sealed class ClickProvider(int sampleRate, int clickFrame, float level) : ISampleProvider
    {
        private long _frame;
        public long FirstReadTimestamp { get; private set; }
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);

        public int Read(float[] buffer, int offset, int count)
        {
            if (FirstReadTimestamp == 0) FirstReadTimestamp = Stopwatch.GetTimestamp();
            Array.Clear(buffer, offset, count);
            for (int index = 0; index < count; ++index)
                if ((_frame + index / 2) is var frame && frame >= clickFrame && frame < clickFrame + 48) buffer[offset + index] = level;
            _frame += count / 2;
            return count;
        }
    }
}
