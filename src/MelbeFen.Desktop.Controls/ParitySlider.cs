using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace MelbeFen.Desktop;

/// <summary>
/// Slider that returns to <see cref="ResetValue"/> on double-tap or right-click and moves by
/// <see cref="KeyboardStep"/> with the arrow keys (a hundredth of the range when no step is set).
/// </summary>
public class ParitySlider : Slider
{
    public ParitySlider()
    {
        // The tap is marked handled so the base slider does not act on it too.
        DoubleTapped += (_, e) => { Value = ResetValue; e.Handled = true; };
        // The Slider template's track handles pointer events, so the right-click reset listens before it.
        AddHandler(PointerReleasedEvent, (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Right) return;
            Value = ResetValue;
            e.Handled = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>
    /// This reuses the Slider theme; the subclass type would otherwise be looked up as its own
    /// style key.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Slider);

    public double ResetValue { get; set; }
    public double KeyboardStep { get; set; }

    /// <summary>
    /// With no step set, a range of 0 to 2 moves by 0.02.
    /// </summary>
    private double Step => KeyboardStep > 0 ? KeyboardStep : (Maximum - Minimum) / 100;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var delta = e.Key switch
        {
            Key.Left or Key.Down => -Step,
            Key.Right or Key.Up => Step,
            _ => 0
        };
        // Other keys and arrows with modifiers keep the Slider's own handling.
        if (delta == 0 || e.KeyModifiers != KeyModifiers.None)
        {
            base.OnKeyDown(e);
            return;
        }
        // The value is clamped so repeated presses stop at the ends of the range.
        Value = Math.Clamp(Value + delta, Minimum, Maximum);
        e.Handled = true;
    }
}
