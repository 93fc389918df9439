// Stand-in for the NuGet package SoundTouch.Net (not served here): its class SoundTouch.SoundTouchProcessor with only
// the members MelbeFen calls. It runs the real SoundTouch algorithm through the C API of Debian's libsoundtouch1
// (libSoundTouchDll.so.1). Counts are frames (samples per channel), as in SoundTouch.Net.
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SoundTouch;

public sealed class SoundTouchProcessor
{
    private readonly SoundTouchHandle _handle;
    private int _channels = 2;

    static SoundTouchProcessor() =>
        NativeLibrary.SetDllImportResolver(typeof(SoundTouchProcessor).Assembly, Resolve);

    public SoundTouchProcessor()
    {
        _handle = Native.soundtouch_createInstance();
        if (_handle.IsInvalid)
        {
            throw new InvalidOperationException("SoundTouch could not create a processing instance.");
        }
        Channels = _channels;
    }

    /// <summary>
    /// SampleRate, Channels, Tempo and PitchSemiTones can only be set on this processor; the
    /// SoundTouch.Net processor also lets the first three be read.
    /// </summary>
    public int SampleRate
    {
        set => Check(Native.soundtouch_setSampleRate(_handle, checked((uint)value)), nameof(SampleRate));
    }

    public int Channels
    {
        set
        {
            Check(Native.soundtouch_setChannels(_handle, checked((uint)value)), nameof(Channels));
            _channels = value;
        }
    }

    public double Tempo
    {
        set => Native.soundtouch_setTempo(_handle, (float)value);
    }

    public double PitchSemiTones
    {
        set => Native.soundtouch_setPitchSemiTones(_handle, (float)value);
    }

    public unsafe void PutSamples(in ReadOnlySpan<float> samples, int numSamples)
    {
        RequireFrames(samples.Length, numSamples, nameof(samples));
        fixed (float* input = samples)
        {
            Check(Native.soundtouch_putSamples(_handle, input, (uint)numSamples), nameof(PutSamples));
        }
    }

    public unsafe int ReceiveSamples(in Span<float> output, int maxSamples)
    {
        RequireFrames(output.Length, maxSamples, nameof(output));
        fixed (float* destination = output)
        {
            return (int)Native.soundtouch_receiveSamples(_handle, destination, (uint)maxSamples);
        }
    }

    public void Flush() => Check(Native.soundtouch_flush(_handle), nameof(Flush));

    public void Clear() => Native.soundtouch_clear(_handle);

    private void RequireFrames(int length, int frames, string name)
    {
        if (frames < 0 || (long)frames * _channels > length)
        {
            throw new ArgumentOutOfRangeException(name, "The buffer holds fewer frames than requested.");
        }
    }

    private static void Check(int result, string operation)
    {
        if (result == 0)
        {
            throw new InvalidOperationException($"SoundTouch rejected {operation}.");
        }
    }

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (name != Native.Library)
        {
            return IntPtr.Zero;
        }
        // Only the Debian file name libSoundTouchDll.so.1 is tried; if it fails to load, the
        // resolver returns zero and the runtime falls back to its default search for
        // "SoundTouchDll".
        return NativeLibrary.TryLoad("libSoundTouchDll.so.1", assembly, searchPath, out var handle) ? handle : IntPtr.Zero;
    }

    private sealed class SoundTouchHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SoundTouchHandle() : base(true)
        {
        }

        protected override bool ReleaseHandle()
        {
            Native.soundtouch_destroyInstance(handle);
            return true;
        }
    }

    private static unsafe class Native
    {
        internal const string Library = "SoundTouchDll";

        [DllImport(Library)] internal static extern SoundTouchHandle soundtouch_createInstance();
        [DllImport(Library)] internal static extern void soundtouch_destroyInstance(IntPtr h);
        [DllImport(Library)] internal static extern void soundtouch_setTempo(SoundTouchHandle h, float newTempo);
        [DllImport(Library)] internal static extern void soundtouch_setPitchSemiTones(SoundTouchHandle h, float newPitch);
        [DllImport(Library)] internal static extern int soundtouch_setChannels(SoundTouchHandle h, uint numChannels);
        [DllImport(Library)] internal static extern int soundtouch_setSampleRate(SoundTouchHandle h, uint srate);
        [DllImport(Library)] internal static extern int soundtouch_flush(SoundTouchHandle h);
        [DllImport(Library)] internal static extern int soundtouch_putSamples(SoundTouchHandle h, float* samples, uint numSamples);
        [DllImport(Library)] internal static extern void soundtouch_clear(SoundTouchHandle h);
        [DllImport(Library)] internal static extern uint soundtouch_receiveSamples(SoundTouchHandle h, float* outBuffer, uint maxSamples);
    }
}
