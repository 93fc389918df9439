/*
 * Drives a playback session end to end on generated WAV files and checks what it renders. Each
 * test writes a sine into its own temporary folder, opens it through a session built on the real
 * importer, and pulls interleaved stereo floats from the sample provider the session hands to the
 * fake output. The fake factory keeps the output it created last, so Pull and PullToEnd read from
 * the session opened most recently. A second class edits the build's runtime manifest and sits in
 * a non-parallel collection while the edit lasts.
 */
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Core;
using NAudio.Wave;

namespace MelbeFen.Tests.Audio;

/// <summary>
/// The Pro/Free playback chain as the program joins it: NormalizedAudioImporter (the build's ffmpeg runtime folder)
/// → PlaybackSession → UnifiedPcmSampleProvider (SoundTouch) → the output the factory made, which the test pulls.
/// </summary>
public sealed class PlaybackSessionTests : IDisposable
{
    private const int Rate = NormalizedAudioImporter.SampleRate;
    /// <summary>
    /// Each test instance gets its own folder, and Dispose deletes it with everything written
    /// there, including the stem copies.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("melbefen-audio-").FullName;
    private readonly PulledOutputFactory _outputs = new();

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void OpenReportsLengthAndWaveformPeaks()
    {
        // One second of a 0.5 sine, then one second of silence.
        using var session = Open(WriteSine(440, 1, 0.5f, silentSeconds: 1));

        // One second of tone plus one second of silence gives 2000 ms.
        Assert.Equal(2000, session.LengthMilliseconds);
        var peaks = session.WaveformPeaks;
        Assert.NotEmpty(peaks);
        // Skipping ten peaks on each side of the midpoint avoids the buckets that straddle the
        // edge between tone and silence. The tone half should peak near its 0.5 amplitude, with
        // slack for 16-bit rounding, and the silent half should stay near zero.
        Assert.InRange(peaks.Take(peaks.Count / 2 - 10).Min(), 0.45f, 0.51f);
        Assert.InRange(peaks.Skip(peaks.Count / 2 + 10).Max(), 0f, 0.001f);
    }

    [Fact]
    public void HalfSpeedRendersTwiceTheFramesForTheSameSource()
    {
        using var session = Open(WriteSine(440, 2, 0.5f));
        var normal = PullToEnd(session);

        // The first pass leaves the session at its end, so Stop comes before the second pass and
        // the slow render covers the whole file again.
        session.Stop();
        session.SetProcessing(0.5, 0);
        var slow = PullToEnd(session);

        // At normal speed a 2 s file yields exactly 2 × Rate frames. At speed 0.5 the ratio to
        // that count must be about 2, within 2.5%.
        Assert.Equal(2 * Rate, normal);
        Assert.InRange(slow / (double)normal, 1.95, 2.05);
    }

    [Fact]
    public void TwelveSemitonesUpDoublesThePitch()
    {
        using var session = Open(WriteSine(440, 2, 0.5f));
        session.SetProcessing(1, 12);
        Assert.True(session.Play());

        var samples = Pull(Rate);
        // Skip SoundTouch's start-up latency, then count upward zero crossings of the left channel over 0.5 s.
        var crossings = 0;
        // Frames Rate/4+1 up to 3·Rate/4 span half a second. Starting at +1 keeps frame−1 inside
        // the window.
        for (var frame = Rate / 4 + 1; frame < Rate * 3 / 4; frame++)
        {
            // Samples are interleaved, so the left value of frame f is at index 2f.
            if (samples[(frame - 1) * 2] < 0 && samples[frame * 2] >= 0) crossings++;
        }

        // Twelve semitones above 440 Hz is 880 Hz, which gives about 440 upward crossings in 0.5
        // s. Doubled, that is 880, and the check allows ±20.
        Assert.InRange(crossings * 2, 860, 900);
    }

    [Fact]
    public void LoopRegionIsEnforced()
    {
        using var session = Open(WriteSine(440, 2, 0.5f));
        session.SetLoop(true, 500, 1000);
        session.PositionMilliseconds = 900;
        Assert.True(session.Play());

        // Starting at 900 ms, 50 ms of output (Rate/20 frames) stays inside the 500–1000 ms loop,
        // so EnforceLoop reports no jump.
        Pull(Rate / 20);
        Assert.False(session.EnforceLoop());
        // Another 100 ms passes 1000 ms, so EnforceLoop jumps back to the loop start and returns
        // true.
        Pull(Rate / 10);
        Assert.True(session.EnforceLoop());
        Assert.Equal(500, session.PositionMilliseconds);

        // With the loop still on, the test expects Stop to return to the loop start rather than
        // keep the 1500 ms seek.
        session.PositionMilliseconds = 1500;
        session.Stop();
        Assert.Equal(500, session.PositionMilliseconds);
    }

    [Fact]
    public void StemLaneGainScalesItsStem()
    {
        var source = WriteSine(440, 1, 0.5f);
        var stems = Directory.CreateDirectory(Path.Combine(_directory, "stems")).FullName;
        // The six stems are copies of the source, one per name in StemCacheSets.Names, so each
        // stem carries the same 0.5 sine.
        foreach (var name in StemCacheSets.Names) File.Copy(source, Path.Combine(stems, name + ".wav"));
        using var session = Open(source);
        Assert.Equal(6, session.LoadCachedStems(source, stems).Count);

        // Main muted; the first stem at half gain (its lane's peak normalization), the others muted.
        session.SetMainMix(new StemMixSettings(Muted: true));
        session.SetStemMix(true, [new StemMixSettings(Gain: 0.5), .. Enumerable.Repeat(new StemMixSettings(Muted: true), 5)]);
        Assert.True(session.Play());

        // A 0.5 sine through one lane at gain 0.5, with every other source muted, should peak at
        // 0.25.
        Assert.InRange(Pull(Rate / 2).Max(), 0.24f, 0.26f);
    }

    /// <summary>
    /// Each call creates a new output through the shared factory, which replaces the factory's
    /// Output.
    /// </summary>
    private PlaybackSession Open(string path)
    {
        var session = new PlaybackSession(new NormalizedAudioImporter(), _outputs);
        session.Open(path);
        return session;
    }

    /// <summary>
    /// Reads frames×2 interleaved floats, looping because Read may return fewer than asked. If the
    /// source ends early it stops and leaves the rest of the buffer zero.
    /// </summary>
    private float[] Pull(int frames)
    {
        var buffer = new float[frames * 2];
        var read = 0;
        while (read < buffer.Length)
        {
            var count = _outputs.Output!.Source!.Read(buffer, read, buffer.Length - read);
            if (count == 0) break;
            read += count;
        }
        return buffer;
    }

    /// <summary>
    /// Plays, then reads 4096-frame chunks until Read returns 0, counting samples/2 as frames, and
    /// finally checks that the session reports it has ended.
    /// </summary>
    private long PullToEnd(PlaybackSession session)
    {
        Assert.True(session.Play());
        var buffer = new float[4096 * 2];
        long frames = 0;
        int count;
        while ((count = _outputs.Output!.Source!.Read(buffer, 0, buffer.Length)) > 0) frames += count / 2;
        Assert.True(session.HasEnded);
        return frames;
    }

    /// <summary>
    /// The file name encodes the frequency and both lengths, so sources with different parameters
    /// don't collide in one folder. Both channels carry the same value, followed by silentSeconds
    /// of zeros.
    /// </summary>
    private string WriteSine(double frequency, double seconds, float amplitude, double silentSeconds = 0)
    {
        var path = Path.Combine(_directory, $"sine-{frequency}-{seconds}-{silentSeconds}.wav");
        using var writer = new WaveFileWriter(path, new WaveFormat(Rate, 16, 2));
        var tone = (int)(seconds * Rate);
        for (var frame = 0; frame < tone + (int)(silentSeconds * Rate); frame++)
        {
            var sample = frame < tone ? amplitude * (float)Math.Sin(2 * Math.PI * frequency * frame / Rate) : 0f;
            writer.WriteSamples([sample, sample], 0, 2);
        }
        return path;
    }

    /// <summary>The program's output factory contract; the device is the test, which pulls the rendered samples.</summary>
    private sealed class PulledOutputFactory : IAudioOutputFactory
    {
        /// <summary>
        /// Create stores each new output here so the test can reach the provider the session
        /// initializes it with.
        /// </summary>
        public PulledOutput? Output { get; private set; }

        public IAudioOutput Create(int latencyMilliseconds = 100) => Output = new PulledOutput();
    }

    /// <summary>
    /// Stands in for the device. Play, Pause and Stop only record the state, and only the test
    /// reads Source.
    /// </summary>
    private sealed class PulledOutput : IAudioOutput
    {
        public ISampleProvider? Source { get; private set; }
        public AudioOutputState State { get; private set; }
        public void Initialize(ISampleProvider source) => Source = source;
        public void Initialize(IWaveProvider source) => Source = source.ToSampleProvider();
        public void Play() => State = AudioOutputState.Playing;
        public void Pause() => State = AudioOutputState.Paused;
        public void Stop() => State = AudioOutputState.Stopped;
        public void Dispose() => Source = null;
    }
}

/// <summary>
/// Parallelization is disabled for this collection, so tests in other collections don't run against
/// the edited manifest.
/// </summary>
[CollectionDefinition(nameof(FfmpegRuntimeFolder), DisableParallelization = true)]
public sealed class FfmpegRuntimeFolder;

/// <summary>Changes the build's ffmpeg runtime folder for a moment, so it runs alone.</summary>
[Collection(nameof(FfmpegRuntimeFolder))]
public sealed class NormalizedAudioImporterRuntimeTests
{
    [Fact]
    public void RefusesARuntimeFolderWhoseManifestDoesNotMatch()
    {
        // This is the manifest in the build output's ffmpeg folder, the same folder a plain new
        // importer checks.
        var manifest = Path.Combine(AppContext.BaseDirectory, "ffmpeg", ApprovedFfmpegRuntime.ManifestName);
        var original = File.ReadAllText(manifest);
        // The 11 skipped characters are the literal "sha256": " prefix, and the next 64 are the
        // recorded hex digest.
        var hash = original.Substring(original.IndexOf("\"sha256\": \"", StringComparison.Ordinal) + 11, 64);
        try
        {
            // The untouched folder must be accepted first, so the later throw can come only from
            // the edited hash.
            Assert.NotNull(new NormalizedAudioImporter().FfmpegPath);
            File.WriteAllText(manifest, original.Replace(hash, new string('0', 64)));
            Assert.Throws<NativeRuntimeIntegrityException>(() => new NormalizedAudioImporter());
        }
        finally
        {
            // The original text is written back even when an assertion fails, so later tests find
            // a matching manifest.
            File.WriteAllText(manifest, original);
        }
    }
}
