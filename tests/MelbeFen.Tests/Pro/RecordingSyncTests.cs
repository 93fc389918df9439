/*
 * Plays a generated click track through the desktop playback service on a virtual audio device,
 * records it back into a recording take, and checks that each click lands at its source frame in
 * the synchronized file. The device bus lives in a per-test temporary folder named through an
 * environment variable. The constructor sets that variable before any playback service is created.
 * Latency is measured and written into the configuration before the track is opened. The take's
 * start frame is anchored from the first captured packet.
 */
extern alias Pro;

using System.Diagnostics;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Pro.Features;
using Pro::MelbeFen.Desktop;
using NAudio.Wave;

namespace MelbeFen.Tests.Pro;

// Plays and records on the virtual device: alone, on a private bus, beside the other device tests.
[Collection("MacPlatformTests")]
public sealed class RecordingSyncTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("melbefen-pro-take-").FullName;

    public RecordingSyncTests() => Environment.SetEnvironmentVariable("MELBEFEN_VIRTUAL_DEVICE_BUS", Path.Combine(_folder, "device.bus"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("MELBEFEN_VIRTUAL_DEVICE_BUS", null);
        Directory.Delete(_folder, true);
    }

    // At speed 1: time-stretched (SoundTouch, speed 0.5) a click is heard up to one WSOLA sequence (~40 ms) early.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Take_of_a_click_track_lands_on_the_clicks_in_the_synchronized_file_within_one_packet(bool playing)
    {
        const double speed = 1;
        int[] clicks = [24_000, 48_000, 72_000, 96_000];
        var track = Path.Combine(_folder, "clicks.wav");
        using (var writer = new WaveFileWriter(track, new WaveFormat(48_000, 16, 2)))
            for (var frame = 0; frame < 120_000; frame++)
            {
                // Gives the frame's offset into a click when it falls within the 96 frames after
                // one, otherwise -1. With clicks half a second apart, at most one click can match.
                // For example, frame 24 010 gives 10.
                var offset = clicks.Select(click => frame - click).FirstOrDefault(offset => offset is >= 0 and < 96, -1);
                // Each click is a 2 ms burst of 2 kHz at 0.8 amplitude, written identically to
                // both channels.
                var sample = offset < 0 ? 0f : .8f * MathF.Sin(2 * MathF.PI * 2_000 * offset / 48_000f);
                writer.WriteSample(sample);
                writer.WriteSample(sample);
            }
        using var playback = new DesktopPlaybackService();
        var configuration = new AudioDeviceConfiguration(SampleRate: 48_000, BufferMilliseconds: 100);
        playback.ConfigureAudio(configuration);
        var detected = await playback.DetectLatencyAsync(configuration);
        Assert.True(detected.Succeeded, detected.Message);
        var audio = configuration with { LatencyCompensationMilliseconds = detected.CompensationMilliseconds };
        playback.ConfigureAudio(audio);
        playback.Open(track);
        playback.SetProcessing(speed, 0);
        // When playing, 300 ms of playback moves the playhead off zero, so the take starts
        // mid-track rather than from the stopped position.
        if (playing) { playback.Play(); await Task.Delay(300); }

        // As MainWindow.StartRecordingAsync and its CaptureData handler do off macOS.
        var output = RecordingStorage.PrepareForWrite(track, Path.Combine(_folder, "stems"), true);
        var sourceFrame = (long)Math.Round(playback.PositionMilliseconds * 48000L / 1000d);
        await using var take = new RecordingTakeService(new(track, output, playback.FfmpegPath, sourceFrame, speed, 0, 0, audio));
        var started = Stopwatch.GetTimestamp();
        var anchored = 0;
        playback.CaptureData += (_, packet) =>
        {
            // Only the first packet anchors the take, because Interlocked.Exchange returns 0 just
            // once even if packets arrive on another thread. The timestamp-to-position mapping is
            // tried first. CapturePacketStartFrame estimates the start only when that mapping
            // fails.
            if (Interlocked.Exchange(ref anchored, 1) == 0)
                take.SetSourceStartFrame(playback.TryGetPositionFrameAtTimestamp(packet.StartTimestamp, packet.TimestampFrequency, out var frame)
                    ? frame
                    : RecordingTakeService.CapturePacketStartFrame(sourceFrame, playing, (long)Math.Round(playback.PositionMilliseconds * 48_000d / 1000d),
                        packet.Frames, packet.SampleRate, speed, started, Stopwatch.GetTimestamp(), Stopwatch.Frequency));
            take.TryWrite(packet);
        };
        playback.StartCapture(false, audio.MonitorLevelDecibels);
        if (!playing) playback.Play();
        // Waits for the rest of the track at the playing speed, plus 300 ms. From frame 0 at speed
        // 1 that is 2.5 + 0.3 = 2.8 s.
        await Task.Delay(TimeSpan.FromSeconds((120_000 - sourceFrame) / 48_000d / speed + .3));
        playback.StopCapture();
        var metadata = await take.CompleteAsync();

        using var sync = new WaveFileReader(Path.Combine(output, RecordingStorage.SynchronizedFileName));
        var bytes = new byte[sync.Length];
        sync.ReadExactly(bytes);
        // Reads the synchronized file's data as interleaved 32-bit float stereo, so index 2 *
        // frame is a frame's left sample.
        var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(bytes).ToArray();
        // For each click more than 4 800 frames after the take start, this searches a 9 600-frame
        // window centred on where the click should fall. It looks for the first left sample above
        // 0.1. The error is that frame's source position minus the click frame. If nothing crosses
        // the threshold, First throws and the test fails.
        var errors = clicks.Where(click => click > metadata.SourceStartFrame + 4_800).Select(click => Enumerable
            .Range((int)(click - metadata.SourceStartFrame) - 4_800, 9_600).First(frame => Math.Abs(samples[2 * frame]) > .1f)
            + metadata.SourceStartFrame - click).ToArray();
        Assert.NotEmpty(errors);
        // 480 frames is 10 ms at 48 kHz.
        Assert.All(errors, error => Assert.InRange(error, -480, 480));
    }
}
