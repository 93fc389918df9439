using Avalonia.Controls;
using Avalonia.Input;

namespace MelbeFen.Desktop;

/// <summary>
/// Slider that returns to <see cref="ResetValue"/> on double-tap or right-click and moves by
/// <see cref="KeyboardStep"/> with the arrow keys (a hundredth of the range when no step is set).
/// </summary>
public class ParitySlider : Slider
{
    protected override Type StyleKeyOverride => typeof(Slider);

    public double ResetValue { get; set; }
    public double KeyboardStep { get; set; }

    private double Step => KeyboardStep > 0 ? KeyboardStep : (Maximum - Minimum) / 100;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var delta = e.Key switch
        {
            Key.Left or Key.Down => -Step,
            Key.Right or Key.Up => Step,
            _ => 0
        };
        if (delta == 0 || e.KeyModifiers != KeyModifiers.None)
        {
            base.OnKeyDown(e);
            return;
        }
        Value = Math.Clamp(Value + delta, Minimum, Maximum);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton == MouseButton.Right)
        {
            Value = ResetValue;
            e.Handled = true;
            return;
        }
        base.OnPointerReleased(e);
    }

    public ParitySlider()
    {
        DoubleTapped += (_, e) => { Value = ResetValue; e.Handled = true; };
    }
}
