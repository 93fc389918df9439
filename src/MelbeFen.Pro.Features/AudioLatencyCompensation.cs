/*
 * Turns a measured recording lag into the stored compensation by adding one output period, and
 * rejects totals outside ±500 ms. Builds the text key a calibration is stored under for one audio
 * route. Decides whether detection may run on a route, always returning the configuration with its
 * existing compensation set to zero so the measurement is not skewed by it.
 */
using System.Globalization;
using MelbeFen.Audio.SoundTouch;

namespace MelbeFen.Pro.Features;

/// <summary>The outcome of one automatic latency measurement.</summary>
public sealed record AudioLatencyCalibrationResult(
    bool Succeeded,
    int CompensationMilliseconds,
    double Confidence,
    string Message)
{
    /// <summary>
    /// A failure carries zero compensation and zero confidence.
    /// </summary>
    public static AudioLatencyCalibrationResult Failure(string message) => new(false, 0, 0, message);
}

public static class AudioLatencyCompensation
{
    /// <summary>
    /// The measured lag starts when the output first pulled the signal; the device plays that
    /// buffer one output period later, so the compensation includes that period.
    /// </summary>
    public static AudioLatencyCalibrationResult IncludeOutputPeriod(
        AudioLatencyCalibrationResult result, AudioDeviceConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(configuration);
        // A failed measurement passes through unchanged, with no period added.
        if (!result.Succeeded) return result;
        // BufferFrames wins when set: 480 frames at 48000 Hz gives 10 ms, and 256 at 44100 Hz
        // gives 5.8, rounded to 6. With BufferFrames 0 the configured BufferMilliseconds is used.
        var period = configuration.BufferFrames > 0
            ? (int)Math.Round(configuration.BufferFrames * 1000.0 / configuration.SampleRate)
            : configuration.BufferMilliseconds;
        var compensation = result.CompensationMilliseconds + period;
        // The range check applies to the total: a measured 495 ms plus a 10 ms period gives 505
        // and fails.
        if (compensation is < -500 or > 500)
            return AudioLatencyCalibrationResult.Failure(
                $"Detected latency ({compensation} ms) is outside the supported range of -500 to 500 ms. Check routing and retry.");
        return result with
        {
            CompensationMilliseconds = compensation,
            Message = $"Detected {compensation} ms recording latency, including the {period} ms output buffer (confidence {result.Confidence:0.00})."
        };
    }
}

/// <summary>Names the audio route a latency calibration belongs to.</summary>
public static class AudioLatencyCalibrationKey
{
    /// <summary>
    /// Joins a version tag and every route field with '|'. Explicit device ids override the
    /// configuration's own, and nulls become empty fields. Enums are written as numbers, and
    /// numbers are formatted in invariant culture, so the key does not vary with locale. Changing
    /// the field list or order gives different keys, and calibrations stored under the old keys no
    /// longer match.
    /// </summary>
    public static string Create(AudioDeviceConfiguration configuration, string? outputDeviceId, string? inputDeviceId)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        return string.Join('|',
            "v1",
            ((int)configuration.Backend).ToString(CultureInfo.InvariantCulture),
            outputDeviceId ?? configuration.OutputDeviceId ?? string.Empty,
            inputDeviceId ?? configuration.InputDeviceId ?? string.Empty,
            ((int)configuration.SourceKind).ToString(CultureInfo.InvariantCulture),
            configuration.SampleRate.ToString(CultureInfo.InvariantCulture),
            configuration.BufferMilliseconds.ToString(CultureInfo.InvariantCulture),
            configuration.BufferFrames.ToString(CultureInfo.InvariantCulture),
            configuration.AsioDriverName ?? string.Empty,
            configuration.AsioInputChannel.ToString(CultureInfo.InvariantCulture),
            configuration.AsioOutputChannel.ToString(CultureInfo.InvariantCulture),
            configuration.WindowsInputChannel.ToString(CultureInfo.InvariantCulture));
    }
}

/// <summary>Whether, and with which configuration, latency detection can run on the selected route.</summary>
public sealed record AudioLatencyDetectionRoute(bool CanDetect, string Message, AudioDeviceConfiguration Configuration);

public static class AudioLatencyDetectionRouting
{
    public static AudioLatencyDetectionRoute Create(
        AudioDeviceConfiguration configuration, bool macCaptureCanStart, bool macCaptureAccessRequested)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // A measurement must not include the compensation it is about to replace.
        configuration = configuration with { LatencyCompensationMilliseconds = 0 };
        // Only macCaptureCanStart decides the outcome; macCaptureAccessRequested only picks which
        // message explains the refusal.
        if (!macCaptureCanStart)
            return new(false, macCaptureAccessRequested
                    ? "Allow microphone access for MelbeFenoratory Pro, then detect latency again."
                    : "The selected input cannot start. Check the input device and microphone access in System Settings.",
                configuration);
        return new(true, "Detecting latency: a short test signal plays on the selected output.", configuration);
    }
}
