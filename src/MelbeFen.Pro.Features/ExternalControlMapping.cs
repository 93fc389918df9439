namespace MelbeFen.Pro.Features;

using MelbeFen.Core;

/// <summary>A lane-aware control route.</summary>
public readonly record struct ExternalLaneControl(
    int Lane,
    LaneButtonControlTarget? ButtonTarget = null,
    LaneContinuousControlTarget? ContinuousTarget = null);

/// <summary>The single action requested by an external control message.</summary>
public readonly record struct ExternalControlResult(
    KeyboardAction? Action = null,
    ContinuousControlTarget? ContinuousTarget = null,
    int Value = 0,
    bool IsRelative = false,
    ExternalLaneControl? LaneControl = null);

/// <summary>
/// Maps 0-127 controller values into product-owned ranges.
///
/// Speed spends the lower half of the controller on 20-100 and the upper half
/// on 100-200. Semitone and cent controls are centred on 64.
/// </summary>
public static class ContinuousControlMapper
{
    public static double Fraction(int value) => Math.Clamp(value, 0, 127) / 127d;

    public static double Volume(int value) => Fraction(value) * 100d;

    public static double Pan(int value) => Fraction(value) * 2d - 1d;

    public static double Speed(int value)
    {
        // Values above 64 spread over 63 steps so 127 reaches 200; 64 uses the lower branch and
        // gives exactly 100.
        if (value > 64) return 100d + (Math.Clamp(value, 64, 127) - 64) / 63d * 100d;
        return 20d + Math.Clamp(value, 0, 64) / 64d * 80d;
    }

    public static int Semitones(int value) => MapCentered(value, 12);

    public static int Cents(int value) => MapCentered(value, 100);

    /// <summary>
    /// 1-63 move forward, 65-127 move back, so 127 gives -100; 0 and 64 give 0.
    /// </summary>
    public static double RelativeMilliseconds(int value) => value > 0 && value < 64 ? value * 100 : value > 64 ? -(128 - value) * 100 : 0;

    private static int MapCentered(int value, int range)
    {
        value = Math.Clamp(value, 0, 127);
        // Dividing by 64 below centre and 63 above lets 0 reach -range and 127 reach +range.
        return (int)Math.Round(value <= 64
            ? (value - 64) / 64d * range
            : (value - 64) / 63d * range);
    }
}
