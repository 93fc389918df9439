/*
 * Runs the real-time pipeline with the SoundTouch stage in front of a sink whose Write blocks
 * until released. This lets the tests hold the worker in the middle of a block and check how bad
 * input, Drain and Flush behave around it.
 */
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Core;

namespace MelbeFen.Tests.Audio;

/// <summary>
/// RealTimeAudioPipeline over the real SoundTouch stage; the sink is the device, here one whose first write
/// can be held, so the worker is caught inside a block.
/// </summary>
public sealed class RealTimeAudioPipelineTests
{
    private static readonly AudioFormat Stereo = new(48_000, 2);

    [Fact]
    public async Task ABadBlockIsCountedAndDrainWaitsForRoomThenFlushesTheTail()
    {
        var sink = new HeldSink();
        // With a queue capacity of two, the held block plus two queued blocks leave the queue
        // full.
        var pipeline = new RealTimeAudioPipeline(new SoundTouchAudioProcessor { Parameters = new(1.0, 2, 0) }, sink, Stereo, queueCapacity: 2);
        var second = Sine(Stereo.SampleRate);

        // Three floats make one and a half stereo frames. The worker counts this block as dropped
        // and goes on to the next.
        Assert.True(pipeline.TryEnqueue(new float[3])); // an incomplete stereo frame
        Assert.True(pipeline.TryEnqueue(second));
        Assert.True(sink.Writing.Wait(5000), "the worker stopped after the bad block");
        Assert.Equal(1, pipeline.DroppedBlocks);
        Assert.True(pipeline.TryEnqueue(second));
        Assert.True(pipeline.TryEnqueue(second)); // the queue is full now
        // Drain runs off the test thread because it cannot return while the queue is full and the
        // worker is held.
        var drain = Task.Run(pipeline.Drain);
        await Task.Delay(200);
        Assert.False(drain.IsCompleted); // the drain marker waits for room instead of being discarded

        sink.Release.Set();
        await drain.WaitAsync(TimeSpan.FromSeconds(5));
        // Output should match the three whole sine blocks within 1% either way. The dropped
        // three-float block adds nothing.
        var input = 3L * second.Length;
        await Pro.PreferencesDialogTests.WaitAsync(() => pipeline.OutputSamples >= input * 0.99);
        Assert.InRange(pipeline.OutputSamples, input * 0.99, input * 1.01);
        await pipeline.DisposeAsync();
    }

    [Fact]
    public async Task FlushWaitsForTheBlockInProcess()
    {
        var sink = new HeldSink();
        var pipeline = new RealTimeAudioPipeline(new SoundTouchAudioProcessor { Parameters = new(1.0, 2, 0) }, sink, Stereo);
        Assert.True(pipeline.TryEnqueue(Sine(Stereo.SampleRate)));
        Assert.True(sink.Writing.Wait(5000));

        // Flush is called while the worker is blocked inside Write, and it must not return until
        // that write is released.
        var flush = Task.Run(pipeline.Flush);
        await Task.Delay(200);
        Assert.False(flush.IsCompleted);
        sink.Release.Set();
        await flush.WaitAsync(TimeSpan.FromSeconds(5));
        // Clear must not have reached the sink while a write was still in progress.
        Assert.False(sink.ClearedWhileWriting);
        await pipeline.DisposeAsync();
    }

    private static float[] Sine(int frames)
    {
        var samples = new float[frames * 2];
        for (var frame = 0; frame < frames; frame++)
            samples[2 * frame] = samples[2 * frame + 1] = 0.5f * MathF.Sin(2 * MathF.PI * 440 * frame / Stereo.SampleRate);
        return samples;
    }

    private sealed class HeldSink : IProcessedAudioSink
    {
        public ManualResetEventSlim Writing { get; } = new();
        public ManualResetEventSlim Release { get; } = new();
        public bool ClearedWhileWriting { get; private set; }
        /// <summary>
        /// Volatile because Clear reads the flag on the flushing thread while Write sets it on the
        /// worker thread.
        /// </summary>
        private volatile bool _inWrite;

        public void Write(ReadOnlySpan<float> samples)
        {
            _inWrite = true;
            Writing.Set();
            // Release is manual-reset, so once it is set every later write passes straight
            // through.
            Release.Wait();
            _inWrite = false;
        }

        public void Clear() => ClearedWhileWriting |= _inWrite;
        public void Pause() { }
        public void Resume() { }
        public void SetVolume(float volume, bool muted) { }
        public void SetEqualizer(bool enabled, string preset) { }
        public void Dispose() { }
    }
}
