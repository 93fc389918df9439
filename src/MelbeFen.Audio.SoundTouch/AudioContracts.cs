/*
 * Defines the contracts for creating audio outputs, the device configuration that feeds them, and
 * records describing indexed devices and ASIO drivers. The factory's configuration overload
 * validates the record first and then passes only BufferMilliseconds to the latency-based Create,
 * so the other settings do not reach it through that path. Validate throws on the first field out
 * of range and otherwise returns the same instance, so it can be chained inside expressions. Both
 * enums declare alias members that share the values of a few distinct members.
 */
namespace MelbeFen.Audio.SoundTouch;

/// <summary>
/// Creates audio output instances from device configuration.
/// </summary>
public interface IAudioOutputFactory
{
    IAudioOutput Create(int latencyMilliseconds = 100);

    /// <summary>
    /// Validate runs before Create, so an invalid configuration throws and no output is created. A
    /// valid one with BufferMilliseconds 50 becomes Create(50).
    /// </summary>
    IAudioOutput Create(AudioDeviceConfiguration configuration) =>
        Create(configuration.Validate().BufferMilliseconds);
}

/// <summary>
/// The selected output became unavailable before it could start.
/// </summary>
public sealed class AudioOutputUnavailableException : IOException
{
    /// <summary>
    /// The user-facing message is fixed. Only the optional inner exception varies, and it carries
    /// the underlying cause.
    /// </summary>
    public AudioOutputUnavailableException(Exception? innerException = null)
        : base(
            "The audio output is unavailable. Reconnect it and press Play, or choose an output in Preferences. Your track and edits are preserved.",
            innerException)
    {
    }
}

/// <summary>
/// Input/output backend selection.
/// </summary>
public enum AudioBackendKind
{
    WasapiShared,
    WasapiExclusive,
    Asio,
    WindowsInput,
    CoreAudio,
    /// <summary>
    /// These aliases share WasapiShared's value, so they compare equal to it and pass
    /// Enum.IsDefined.
    /// </summary>
    Wasapi = WasapiShared,
    Windows = WasapiShared,
    WindowsLoopback = WasapiShared,
    OutputDevice = WasapiShared,
}

/// <summary>Which physical capture endpoint feeds the source meter.</summary>
public enum AudioSourceKind
{
    /// <summary>Standard input endpoint (microphone or a loopback/virtual device).</summary>
    CaptureEndpoint,
    /// <summary>Render (output) endpoint captured via WASAPI loopback — the true system mix.</summary>
    RenderLoopback,
    /// <summary>
    /// Every name from here on shares the value of either CaptureEndpoint or RenderLoopback, so the
    /// enum still holds only two distinct values.
    /// </summary>
    CaptureInput = CaptureEndpoint,
    Input = CaptureEndpoint,
    Microphone = CaptureEndpoint,
    OutputLoopback = RenderLoopback,
    CaptureOutputLoopback = RenderLoopback,
    CapturedOutput = RenderLoopback,
    SystemLoopback = RenderLoopback,
    SystemPlayback = RenderLoopback,
    PlaybackMonitor = RenderLoopback,
}

public sealed record AudioDeviceConfiguration(
    AudioBackendKind Backend = AudioBackendKind.WasapiShared,
    string? OutputDeviceId = null,
    string? InputDeviceId = null,
    AudioSourceKind SourceKind = AudioSourceKind.CaptureEndpoint,
    RecordingChannelMode ChannelMode = RecordingChannelMode.Stereo,
    int SampleRate = 48000,
    PcmBitDepth BitDepth = PcmBitDepth.TwentyFour,
    int BufferMilliseconds = 100,
    string? AsioDriverName = null,
    int AsioInputChannel = 0,
    int AsioOutputChannel = 0,
    double MonitorLevelDecibels = -12,
    int LatencyCompensationMilliseconds = 0,
    int WindowsInputChannel = 0,
    int BufferFrames = 0,
    double InputTrimDecibels = 0)
{
    public AudioDeviceConfiguration Validate()
    {
        // Only these three exact rates pass. For example, 44_100 is accepted and 44_000 throws.
        if (SampleRate is not (44_100 or 48_000 or 96_000))
        {
            throw new ArgumentOutOfRangeException(nameof(SampleRate));
        }

        if (BufferMilliseconds is not (20 or 50 or 100 or 200))
        {
            throw new ArgumentOutOfRangeException(nameof(BufferMilliseconds));
        }

        // Zero is accepted alongside the powers of two from 64 to 2048. A value such as 100
        // throws.
        if (BufferFrames is not (0 or 64 or 128 or 256 or 512 or 1_024 or 2_048))
        {
            throw new ArgumentOutOfRangeException(nameof(BufferFrames));
        }

        // IsDefined rejects integers cast to an enum type without a matching member. For example,
        // (AudioBackendKind)5 fails, but the alias names pass because they reuse existing values.
        if (!Enum.IsDefined(ChannelMode) || !Enum.IsDefined(BitDepth) ||
            !Enum.IsDefined(Backend) || !Enum.IsDefined(SourceKind))
        {
            throw new ArgumentException("Audio device configuration contains an unsupported option.");
        }

        // Both bounds are inclusive: -60 and 0 pass, while 0.5 throws.
        if (MonitorLevelDecibels is < -60 or > 0)
        {
            throw new ArgumentOutOfRangeException(nameof(MonitorLevelDecibels));
        }

        if (LatencyCompensationMilliseconds is < -500 or > 500)
        {
            throw new ArgumentOutOfRangeException(nameof(LatencyCompensationMilliseconds));
        }

        // Only negative channel indices are rejected here. Nothing is checked against the driver's
        // actual channel count.
        if (AsioInputChannel < 0 || AsioOutputChannel < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(AsioInputChannel));
        }

        if (WindowsInputChannel < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(WindowsInputChannel));
        }

        if (InputTrimDecibels is < -24 or > 24)
        {
            throw new ArgumentOutOfRangeException(nameof(InputTrimDecibels));
        }

        // Returning this lets callers write configuration.Validate().Property in a single
        // expression.
        return this;
    }
}

/// <summary>Indexed audio device. Identity is the backend-stable device id.</summary>
public sealed record AudioDeviceDescriptor(string Id, string Name, int Channels);

/// <summary>Indexed ASIO driver/device metadata.</summary>
public sealed record AsioDriverDescriptor(
    string Name,
    IReadOnlyList<string> InputChannels,
    IReadOnlyList<string> OutputChannels,
    IReadOnlyList<int> SupportedSampleRates,
    int BufferFrames,
    string? AvailabilityError = null) : IDisposable
{
    /// <summary>Ids of the device endpoints that belong to this driver's hardware.</summary>
    public IReadOnlyList<string> InputIds { get; init; } = [];
    /// <summary>
    /// The default is an empty list, so the Preferred properties return null rather than throwing
    /// when no ids were set.
    /// </summary>
    public IReadOnlyList<string> OutputIds { get; init; } = [];
    /// <summary>
    /// The first listed id is taken as preferred. With no ids this is null.
    /// </summary>
    public string? PreferredInputId => InputIds.Count > 0 ? InputIds[0] : null;
    public string? PreferredOutputId => OutputIds.Count > 0 ? OutputIds[0] : null;

    /// <summary>The descriptor holds no driver handle; the driver is closed when its details are read.</summary>
    public void Dispose()
    {
    }
}
