/*
 * Copies incoming PCM into pooled buffers and queues them in a bounded channel. A background task
 * takes each block, runs it through the processor under a lock, and writes the result to the sink
 * while tracking the output peak and sample count. The TryEnqueue methods never wait; when the
 * queue is full they drop the block and count it. Flush takes the same lock as the worker, so it
 * cannot reset the processor in the middle of a block. Drain and disposal queue a drain marker so
 * the processor's buffered output is emitted; disposal then completes the channel, waits for the
 * worker, and disposes the sink and the processor.
 */
namespace MelbeFen.Audio.SoundTouch;

using System;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using MelbeFen.Core;

public sealed class RealTimeAudioPipeline : IAsyncDisposable
{
    /// <summary>
    /// Each queued block owns a rented buffer, and whoever takes the block out of the queue must
    /// dispose it.
    /// </summary>
    private readonly Channel<PcmBlock> _input;
    private readonly IAudioProcessor _processor;
    private readonly IProcessedAudioSink _sink;
    private readonly AudioFormat _format;
    private readonly Task _worker;
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Shared by the worker and Flush, so the processor and sink are never reset while a block is
    /// in flight.
    /// </summary>
    private readonly object _processorGate = new();
    /// <summary>
    /// Counts both blocks rejected by a full queue and blocks whose processing threw.
    /// </summary>
    private long _droppedBlocks;
    private long _outputSamples;
    /// <summary>
    /// Written only by the worker, and never reset, including by Flush.
    /// </summary>
    private float _maximumOutputPeak;

    public RealTimeAudioPipeline(IAudioProcessor processor, IProcessedAudioSink sink, AudioFormat format, int queueCapacity = 8)
    {
        if (queueCapacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(queueCapacity));
        }

        _processor = processor;
        _sink = sink;
        _format = format.Validate();
        // With FullMode Wait, TryWrite returns false instead of evicting an older block, which is
        // what makes the drop counting work. Turning off synchronous continuations keeps the
        // worker from running on the enqueuing thread.
        _input = Channel.CreateBounded<PcmBlock>(new BoundedChannelOptions(queueCapacity)
        {
            SingleReader = false,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false,
        });
        // The worker starts at once and runs until the channel is completed and emptied.
        _worker = Task.Run(ProcessLoopAsync);
    }

    public long DroppedBlocks => Interlocked.Read(ref _droppedBlocks);
    public long OutputSamples => Interlocked.Read(ref _outputSamples);
    public float MaximumOutputPeak => _maximumOutputPeak;

    public bool TryEnqueue(ReadOnlySpan<float> samples)
    {
        if (samples.IsEmpty)
        {
            return true;
        }

        // The rented array may be longer than requested, so the real sample count travels with the
        // block.
        var buffer = ArrayPool<float>.Shared.Rent(samples.Length);
        samples.CopyTo(buffer);
        var block = new PcmBlock(buffer, samples.Length);
        if (_input.Writer.TryWrite(block))
        {
            return true;
        }

        // The channel did not take the block, so its buffer goes back to the pool here.
        block.Dispose();
        Interlocked.Increment(ref _droppedBlocks);
        return false;
    }

    public bool TryEnqueue(IntPtr samples, int sampleCount)
    {
        if (sampleCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleCount));
        }

        if (sampleCount == 0)
        {
            return true;
        }

        var buffer = ArrayPool<float>.Shared.Rent(sampleCount);
        // Reads sampleCount floats from unmanaged memory.
        Marshal.Copy(samples, buffer, 0, sampleCount);
        return TryWriteOwned(new PcmBlock(buffer, sampleCount));
    }

    public bool TryEnqueuePcm16(IntPtr samples, int sampleCount)
    {
        if (sampleCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleCount));
        }

        if (sampleCount == 0)
        {
            return true;
        }

        var integers = ArrayPool<short>.Shared.Rent(sampleCount);
        var buffer = ArrayPool<float>.Shared.Rent(sampleCount);
        try
        {
            Marshal.Copy(samples, integers, 0, sampleCount);
            for (var index = 0; index < sampleCount; index++)
            {
                // Scales to roughly -1..1: -32768 becomes -1.0 and 16384 becomes 0.5.
                buffer[index] = integers[index] / 32768f;
            }
        }
        finally
        {
            // Only the short scratch array is returned here; the float buffer belongs to the
            // block.
            ArrayPool<short>.Shared.Return(integers);
        }

        return TryWriteOwned(new PcmBlock(buffer, sampleCount));
    }

    public void Pause()
    {
        _sink.Pause();
    }

    public void Resume()
    {
        _sink.Resume();
    }

    /// <summary>
    /// Discards queued blocks, then resets the processor and clears the sink's buffered audio.
    /// Blocks enqueued after this point are processed normally.
    /// </summary>
    public void Flush()
    {
        lock (_processorGate)
        {
            while (_input.Reader.TryRead(out var block))
            {
                block.Dispose();
            }

            _processor.Reset();
            _sink.Clear();
        }
    }

    public void Drain()
    {
        // Blocks the caller only until the queue has room for the marker, not until the marker has
        // been processed.
        _input.Writer.WriteAsync(PcmBlock.CreateDrain()).AsTask().GetAwaiter().GetResult();
    }

    public void SetVolume(float volume, bool muted)
    {
        _sink.SetVolume(volume, muted);
    }

    public void SetEqualizer(bool enabled, string preset)
    {
        _sink.SetEqualizer(enabled, preset);
    }

    public async ValueTask DisposeAsync()
    {
        // The marker is queued before completion, so the processor's remaining output still
        // reaches the sink.
        await _input.Writer.WriteAsync(PcmBlock.CreateDrain()).ConfigureAwait(false);
        _input.Writer.TryComplete();
        // Waiting here keeps the worker from touching the sink or the processor after they are
        // disposed.
        await _worker.ConfigureAwait(false);
        _shutdown.Dispose();
        _sink.Dispose();
        _processor.Dispose();
    }

    private async Task ProcessLoopAsync()
    {
        // A single output buffer is reused for every block; a block's output is limited to 131072
        // floats.
        var output = ArrayPool<float>.Shared.Rent(131_072);
        try
        {
            await foreach (var block in _input.Reader.ReadAllAsync(_shutdown.Token).ConfigureAwait(false))
            {
                // The block is disposed after the lock is released, including when the body hits
                // continue or catches an exception.
                using (block)
                lock (_processorGate)
                try
                {
                    var written = block.IsDrain
                        ? _processor.Drain(output, _format)
                        : _processor.Process(block.Samples, output, _format);
                    // With no output, peak tracking and the sink write are skipped.
                    if (written <= 0)
                    {
                        continue;
                    }

                    // Example: outputs of 0.2, -0.7 and 0.5 give a local peak of 0.7.
                    var localPeak = 0f;
                    for (var index = 0; index < written; index++)
                    {
                        localPeak = Math.Max(localPeak, Math.Abs(output[index]));
                    }

                    if (localPeak > _maximumOutputPeak)
                    {
                        _maximumOutputPeak = localPeak;
                    }

                    Interlocked.Add(ref _outputSamples, written);
                    _sink.Write(output.AsSpan(0, written));
                }
                catch (Exception)
                {
                    // One bad block (an incomplete frame, a failed write) is lost, not the stream.
                    Interlocked.Increment(ref _droppedBlocks);
                }
            }
        }
        finally
        {
            ArrayPool<float>.Shared.Return(output);
            // Returns the buffers of any blocks still queued when the loop exits.
            while (_input.Reader.TryRead(out var block))
            {
                block.Dispose();
            }
        }
    }

    private bool TryWriteOwned(PcmBlock block)
    {
        if (_input.Writer.TryWrite(block))
        {
            return true;
        }

        block.Dispose();
        Interlocked.Increment(ref _droppedBlocks);
        return false;
    }

    /// <summary>
    /// Holds one rented buffer. Interlocked.Exchange makes Dispose return the buffer at most once,
    /// and the length check skips the shared empty array used by drain markers.
    /// </summary>
    private sealed class PcmBlock : IDisposable
    {
        private int _length;
        private float[]? _buffer;

        public PcmBlock(float[] buffer, int length, bool isDrain = false)
        {
            _length = length;
            _buffer = buffer;
            IsDrain = isDrain;
        }

        public bool IsDrain { get; }
        public static PcmBlock CreateDrain()
        {
            return new PcmBlock(Array.Empty<float>(), 0, true);
        }

        /// <summary>
        /// Throws once the block has been disposed.
        /// </summary>
        public ReadOnlySpan<float> Samples => (_buffer ?? throw new ObjectDisposedException(nameof(PcmBlock))).AsSpan(0, _length);

        public void Dispose()
        {
            var buffer = Interlocked.Exchange(ref _buffer, null);
            if (buffer is not null && buffer.Length > 0)
            {
                ArrayPool<float>.Shared.Return(buffer);
            }
        }
    }
}
