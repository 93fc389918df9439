/*
 * Builds the window's compact layout: a four-row grid with the clocks and track text, the waveform
 * card, a transport row with loop in/out times, and a status row with speed, pitch and volume
 * controls. The controls come from fields of the partial class, so this code mostly arranges them
 * and wires them to existing methods such as MoveTrack, SeekBy and TogglePlayPause. Transport
 * buttons, the waveform and the three value buttons are registered as external learn targets with
 * either a KeyboardAction or a continuous target. Speed, pitch and volume each get a hover popup
 * slider from CompactSliderPopup, which writes values back through a callback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MelbeFen.Core;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The returned grid also holds the three slider popups as extra children after the four row
    /// panels.
    /// </summary>
    private Control BuildCompactContent()
    {
        var restoreButton = Button(new TransportSymbol(TransportSymbolKind.Expand), () => ApplyCompactApplication(false, true), "Expand to full view");
        restoreButton.Width = 36;
        restoreButton.Height = 32;
        restoreButton.Padding = new Thickness(0);
        var preferencesButton = Button(new TransportSymbol(TransportSymbolKind.Settings), ShowPreferencesDialog, "Preferences");
        preferencesButton.Width = 36;
        preferencesButton.Height = 32;
        preferencesButton.Padding = new Thickness(0);

        // Column 0 gives the current clock a fixed 150 px, the track stack takes the remaining
        // width, and the two Auto columns hold the square buttons.
        var topRow = new Grid { ColumnDefinitions = new ColumnDefinitions("150,*,Auto,Auto"), Margin = new Thickness(4, 0) };
        topRow.Children.Add(_compactCurrentClock);
        var trackStack = new StackPanel { Margin = new Thickness(8, 0), Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        trackStack.Children.Add(_compactTrack); trackStack.Children.Add(_compactTotalClock);
        topRow.Children.Add(At(trackStack, 1));
        topRow.Children.Add(At(restoreButton, 2));
        topRow.Children.Add(At(preferencesButton, 3));

        var waveformPanel = Card(_compactWaveform);
        waveformPanel.Padding = new Thickness(5);
        waveformPanel.CornerRadius = new CornerRadius(4);

        var previousButton = TransportButton(TransportSymbolKind.Previous, () => MoveTrack(-1), "Previous track");
        var backButton = TransportButton(TransportSymbolKind.FastBack, () => SeekBy(-5000), "Seek backward 5 seconds");
        // Only the play button is kept in a field; it starts in the "mixerNeutral" state.
        var playButton = _compactTransportPlayButton = TransportButton(TransportSymbolKind.Play, TogglePlayPause, "Play / pause");
        var stopButton = TransportButton(TransportSymbolKind.Stop, StopTransport, "Stop");
        var nextButton = TransportButton(TransportSymbolKind.Next, () => MoveTrack(1), "Next track");
        SetMixerButtonState(playButton, "mixerNeutral");
        RegisterExternalLearnTarget(previousButton, new DesktopExternalLearnTarget("Previous track", KeyboardAction.PreviousTrack));
        RegisterExternalLearnTarget(backButton, new DesktopExternalLearnTarget("Seek backward", KeyboardAction.SeekBackward));
        RegisterExternalLearnTarget(playButton, new DesktopExternalLearnTarget("Play pause", KeyboardAction.PlayPause));
        RegisterExternalLearnTarget(stopButton, new DesktopExternalLearnTarget("Stop", KeyboardAction.Stop));
        RegisterExternalLearnTarget(nextButton, new DesktopExternalLearnTarget("Next track", KeyboardAction.NextTrack));
        // The waveform maps to the continuous Scrub target, not to a KeyboardAction, so it is
        // learned as an absolute position control.
        RegisterExternalLearnTarget(_compactWaveform, new DesktopExternalLearnTarget("Scrub absolute", ContinuousTarget: ContinuousControlTarget.Scrub));
        var transportBar = new StackPanel { Orientation = Orientation.Horizontal };
        // Play is 58 px wide and the other four are 36 px, all 32 px high, so the bar is 58 + 4 ×
        // 36 = 202 px wide.
        foreach (var button in new[] { previousButton, backButton, playButton, stopButton, nextButton }) { button.Width = button == playButton ? 58 : 36; button.Height = 32; button.Padding = new Thickness(0); transportBar.Children.Add(button); }
        // The star column is a spacer that pushes IN, OUT and the loop toggle to the right edge in
        // fixed 74, 74 and 62 px columns.
        var transportRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,74,74,62") };
        transportRow.Children.Add(transportBar);
        transportRow.Children.Add(At(CompactTimestamp("IN", "#4CAF50", _compactLoopStart), 2));
        transportRow.Children.Add(At(CompactTimestamp("OUT", "#EF5350", _compactLoopEnd), 3));
        transportRow.Children.Add(At(_compactLoopEnabled, 4));
        var transportPanel = Card(transportRow);
        transportPanel.Padding = new Thickness(4);

        // A left click resets speed to 1×, and pitch to 0 semitones and 0 cents.
        var speedReset = Button(new TransportSymbol(TransportSymbolKind.Speed), () => _speed.Value = 1, "Reset speed");
        var pitchReset = Button(new TransportSymbol(TransportSymbolKind.Pitch), () => { _pitch.Value = 0; _cents.Value = 0; }, "Reset pitch");
        foreach (var button in new[] { speedReset, pitchReset })
        {
            button.Width = 36; button.Height = 32; button.Padding = new Thickness(0); button.Margin = new Thickness(0);
            button.HorizontalContentAlignment = HorizontalAlignment.Center; button.VerticalContentAlignment = VerticalAlignment.Center;
        }
        ToolTip.SetTip(speedReset, "Speed; hover to adjust, click to reset");
        ToolTip.SetTip(pitchReset, "Pitch; hover to adjust, click to reset");
        // The speed slider works in percent: range 20 to _speed.Maximum × 100, reset 100, and the
        // callback divides by 100, so a slider value of 150 sets speed to 1.5. Pitch and volume
        // reuse the existing _compactPitch and _compactVolume sliders instead of new ones.
        var speedSlider = CompactSliderPopup(speedReset, 20, _speed.Maximum * 100, _speed.Value * 100, 100, value => _speed.Value = value / 100);
        var pitchSlider = CompactSliderPopup(pitchReset, PlaybackLimits.MinimumSemitones, PlaybackLimits.MaximumSemitones, _pitch.Value, 0, value => _pitch.Value = value, _compactPitch);
        ToolTip.SetTip(_compactVolumeButton, "Master volume; hover to adjust, right-click to reset");
        var volumeSlider = CompactSliderPopup(_compactVolumeButton, 0, 100, _volume.Value, 100, value => _volume.Value = value, _compactVolume);
        RegisterExternalLearnTarget(speedReset, new DesktopExternalLearnTarget("Speed", ContinuousTarget: ContinuousControlTarget.Speed));
        RegisterExternalLearnTarget(pitchReset, new DesktopExternalLearnTarget("Pitch semitones", ContinuousTarget: ContinuousControlTarget.Pitch));
        RegisterExternalLearnTarget(_compactVolumeButton, new DesktopExternalLearnTarget("Global volume", ContinuousTarget: ContinuousControlTarget.GlobalVolume));

        var bottomRow = new Grid { Margin = new Thickness(4, 2, 4, 0), ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto") };
        // The sample-rate and channel label is fixed text.
        bottomRow.Children.Add(new TextBlock { Text = "48 kHz  •  Stereo", Foreground = Brush.Parse("#6ECF78"), FontSize = 9 });
        _compactStatus.HorizontalAlignment = HorizontalAlignment.Stretch;
        _compactStatus.TextAlignment = TextAlignment.Center;
        _compactStatus.TextWrapping = TextWrapping.Wrap;
        // Spanning all three columns on the second row lets the wrapped status line run under both
        // the label and the speed controls.
        Grid.SetColumnSpan(_compactStatus, 3);
        bottomRow.Children.Add(At(_compactStatus, 0, 1));
        var speedControl = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        speedControl.Children.Add(speedReset); speedControl.Children.Add(_compactSpeedDisplay);
        speedControl.Children.Add(pitchReset); speedControl.Children.Add(_compactPitchDisplay);
        speedControl.Children.Add(_compactVolumeButton); speedControl.Children.Add(_compactVolumeDisplay);
        bottomRow.Children.Add(At(speedControl, 2));

        // Rows: a 44 px top row, the waveform filling the remaining height, a 48 px transport row
        // and an auto-height bottom row.
        var grid = new Grid { Margin = new Thickness(8), RowDefinitions = new RowDefinitions("44,*,48,Auto") };
        grid.Children.Add(topRow); grid.Children.Add(At(waveformPanel, 0, 1)); grid.Children.Add(At(transportPanel, 0, 2)); grid.Children.Add(At(bottomRow, 0, 3));
        grid.Children.Add(speedSlider); grid.Children.Add(pitchSlider); grid.Children.Add(volumeSlider);
        return grid;
    }

    /// <summary>
    /// The fixed 44 px width keeps neighbouring buttons in place as the value text changes length.
    /// </summary>
    private static TextBlock CompactValueDisplay(string text) => new()
    {
        Text = text, Width = 44, FontSize = 10, TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0)
    };

    /// <summary>
    /// Opens a vertical slider card to the left of the target button while the pointer hovers over
    /// the button or the card. A 250 ms timer closes it after the pointer leaves both. A
    /// right-click on the button sets the slider back to resetValue.
    /// </summary>
    private static Popup CompactSliderPopup(Button target, double minimum, double maximum, double value, double resetValue, Action<double> changed, ParitySlider? existingSlider = null)
    {
        // A passed-in slider is reconfigured in place; its range, value and reset value are
        // overwritten here.
        var slider = existingSlider ?? new ParitySlider();
        slider.Orientation = Orientation.Vertical;
        slider.Minimum = minimum; slider.Maximum = maximum; slider.Value = value; slider.ResetValue = resetValue;
        slider.Height = 105; slider.Width = 24;
        // Every Value change, whether from dragging, the wheel or the right-click reset below, is
        // passed to changed.
        slider.PropertyChanged += (_, args) => { if (args.Property == Slider.ValueProperty) changed(slider.Value); };
        var child = Card(slider);
        var popup = new Popup
        {
            PlacementTarget = target, Placement = PlacementMode.Left, IsLightDismissEnabled = false, Child = child
        };
        // adjusting is true between a press and a release inside the card, so a drag that strays
        // outside does not close the popup.
        var adjusting = false;
        var closeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // The 250 ms delay gives the pointer time to cross the gap between button and card. When
        // it fires, the popup closes only if no drag is in progress and the pointer is over
        // neither element.
        closeTimer.Tick += (_, _) => { closeTimer.Stop(); if (!adjusting && !target.IsPointerOver && child.IsPointerOver == false) popup.IsOpen = false; };
        target.PointerEntered += (_, _) => { closeTimer.Stop(); popup.IsOpen = true; };
        target.PointerExited += (_, _) => closeTimer.Start();
        child.PointerEntered += (_, _) => closeTimer.Stop();
        child.PointerExited += (_, _) => closeTimer.Start();
        // Tunnel routing with handledEventsToo set means these handlers still run when the slider
        // itself handles the press or release.
        child.AddHandler(InputElement.PointerPressedEvent, (_, _) => adjusting = true, RoutingStrategies.Tunnel, true);
        child.AddHandler(InputElement.PointerReleasedEvent, (_, _) => adjusting = false, RoutingStrategies.Tunnel, true);
        // Wheel input over the card stops a pending close.
        child.AddHandler(InputElement.PointerWheelChangedEvent, (_, _) => closeTimer.Stop(), RoutingStrategies.Tunnel, true);
        target.AddHandler(InputElement.PointerPressedEvent, (_, args) =>
        {
            // Only a right press is caught here; a left press goes on to the button's own click
            // action.
            if (!args.GetCurrentPoint(target).Properties.IsRightButtonPressed) return;
            slider.Value = resetValue;
            // Marking the press handled keeps the right-click from reaching the button's other
            // press handling.
            args.Handled = true;
        }, RoutingStrategies.Tunnel, true);
        return popup;
    }
}
