/*
 * A button drawn as a rounded track with a round thumb, left for Dark and right for Light, where
 * each click flips the mode and raises ModeChanged. SetLight keeps the flag, the thumb position
 * and the accessible name in step. The constructor calls SetLight without notifying, so setting
 * the initial state raises no event.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace MelbeFen.Desktop;

/// <summary>A switch for Light and Dark mode.</summary>
public sealed class ThemeModeSwitch : Button
{
    private readonly Border _thumb;
    private bool _isLight;
    public ThemeModeSwitch(bool isLight)
    {
        Classes.Add("themeModeSwitch");
        Width = 50; Height = 26; MinWidth = 50;
        Padding = new Thickness(0);
        Margin = new Thickness(0);
        Background = Brushes.Transparent;
        BorderBrush = Brushes.Transparent;
        var track = new Canvas { Width = 44, Height = 22 };
        _thumb = new Border
        {
            Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
            // Distinct fixed colours keep the current mode readable independently of theme or HC mode.
            Background = Brush.Parse("#168FE5"), BorderBrush = Brushes.White, BorderThickness = new Thickness(1)
        };
        // (22 - 16) / 2 = 3 centres the 16-pixel thumb vertically in the 22-pixel track.
        Canvas.SetTop(_thumb, 3);
        track.Children.Add(_thumb);
        Content = new Border
        {
            Width = 44, Height = 22, CornerRadius = new CornerRadius(11),
            Background = Brush.Parse("#303B46"), BorderBrush = Brush.Parse("#7D8A97"), BorderThickness = new Thickness(1),
            Child = track
        };
        SetLight(isLight, notify: false);
        Click += (_, _) => SetLight(!_isLight, notify: true);
    }
    public bool IsLight => _isLight;
    public event EventHandler? ModeChanged;
    internal void SetLight(bool isLight, bool notify = true)
    {
        _isLight = isLight;
        // 3 and 25 leave 3-pixel gaps at both ends: 25 + 16 = 41, which is 3 short of the 44-pixel
        // track.
        Canvas.SetLeft(_thumb, isLight ? 25 : 3);
        // The accessible name describes what the next click will do, not the current mode.
        AutomationProperties.SetName(this, isLight ? "Switch to Dark mode" : "Switch to Light mode");
        if (notify) ModeChanged?.Invoke(this, EventArgs.Empty);
    }
}
