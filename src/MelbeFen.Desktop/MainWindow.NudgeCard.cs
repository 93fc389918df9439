/*
 * Builds the row of loop A/B controls. Set and Clear buttons call the matching _playback method
 * and then RefreshLoop, and the nudge buttons go through NudgeLoop. With combined false the
 * buttons sit in one flat centred row. With combined true the same buttons are regrouped under
 * captions, and the shared fields _transportLoopButton, _transportStart and _transportEnd are
 * placed into this card. The result is wrapped in a stretching Grid.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using MelbeFen.Core;

namespace MelbeFen.Desktop;

public sealed partial class MainWindow : Window
{
    private Control BuildNudgeCard(bool combined = false)
    {
        // Each Set and Clear action calls RefreshLoop right after changing playback, so the shown
        // loop points follow the change.
        var setLoopStart = Button("Set A", () => { _playback.SetLoopStart(); RefreshLoop(); }, "Set loop start");
        // The nudge buttons pass a signed NudgeMilliseconds, so the minus and plus buttons move a
        // point by the same step in opposite directions. Passing start: true moves point A and
        // start: false moves point B.
        var loopStartEarlier = Button("−", () => NudgeLoop(start: true, -NudgeMilliseconds), "Nudge A earlier");
        var loopStartLater = Button("+", () => NudgeLoop(start: true, NudgeMilliseconds), "Nudge A later");
        var setLoopEnd = Button("Set B", () => { _playback.SetLoopEnd(); RefreshLoop(); }, "Set loop end");
        var loopEndEarlier = Button("−", () => NudgeLoop(start: false, -NudgeMilliseconds), "Nudge B earlier");
        var loopEndLater = Button("+", () => NudgeLoop(start: false, NudgeMilliseconds), "Nudge B later");
        var clearLoop = Button("Clear loop", () => { _playback.ClearLoop(); RefreshLoop(); }, "Clear loop");
        // The clear control wraps onto a second line;
        // the full name stays in the accessibility name and the learn caption.
        clearLoop.Content = new TextBlock { Text = "Clear\nloop", FontSize = 9, LineHeight = 11, TextAlignment = TextAlignment.Center };
        AutomationProperties.SetName(clearLoop, "Clear loop");
        // Clear loop is a learn target in both layouts, while Set A and Set B become targets only
        // in the combined layout.
        RegisterExternalLearnTarget(clearLoop, new DesktopExternalLearnTarget("Clear loop", KeyboardAction.ClearLoop));
        // Every layout uses the sizing applied here, so all seven buttons keep the transport
        // button size in either one.
        foreach (var button in new[] { setLoopStart, loopStartEarlier, loopStartLater, setLoopEnd, loopEndEarlier, loopEndLater, clearLoop })
        {
            button.Width = TransportButtonWidth;
            button.Height = TransportButtonHeight;
            button.Padding = new Thickness(0);
            button.FontSize = 10;
            button.Margin = new Thickness(0);
            button.VerticalAlignment = VerticalAlignment.Center;
        }
        // _nudge is a shared field, so this sizing also holds when the combined layout places it
        // under the STEP caption.
        _nudge.Width = 82;
        _nudge.Height = TransportButtonHeight;
        _nudge.FontSize = 10;
        _nudge.Margin = new Thickness(3, 0);
        _nudge.VerticalAlignment = VerticalAlignment.Center;
        // Flat order: the A controls, then the B controls, then the step control, then Clear.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        panel.Children.Add(setLoopStart);
        panel.Children.Add(loopStartEarlier);
        panel.Children.Add(loopStartLater);
        panel.Children.Add(setLoopEnd);
        panel.Children.Add(loopEndEarlier);
        panel.Children.Add(loopEndLater);
        panel.Children.Add(_nudge);
        panel.Children.Add(clearLoop);
        if (combined)
        {
            // Combined mode empties the flat row first. Otherwise the same controls would still be
            // children of panel while they are added to the grouped panels.
            panel.Children.Clear();
            // In the grouped layout minus comes before Set and plus after it, so the letters show
            // which point each button moves.
            loopStartEarlier.Content = "A−";
            loopStartLater.Content = "A+";
            loopEndEarlier.Content = "B−";
            loopEndLater.Content = "B+";
            var loopA = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            loopA.Children.Add(loopStartEarlier);
            loopA.Children.Add(setLoopStart);
            loopA.Children.Add(loopStartLater);
            panel.Children.Add(TransportCaption(loopA, "LOOP A"));
            var loopB = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(8, 0, 0, 0) };
            loopB.Children.Add(loopEndEarlier);
            loopB.Children.Add(setLoopEnd);
            loopB.Children.Add(loopEndLater);
            panel.Children.Add(TransportCaption(loopB, "LOOP B"));
            panel.Children.Add(TransportCaption(_nudge, "STEP"));
            // The loop toggle is only sized and shown in the combined layout.
            _transportLoopButton.Width = TransportButtonWidth;
            _transportLoopButton.Height = TransportButtonHeight;
            _transportLoopButton.Padding = new Thickness(0);
            panel.Children.Add(TransportCaption(_transportLoopButton, "Loop"));
            clearLoop.Margin = new Thickness(8, 0, 0, 0);
            panel.Children.Add(TransportCaption(clearLoop, "Clear"));
            // _transportStart and _transportEnd are stacked vertically to the right of the grouped
            // controls.
            var loopPoints = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            loopPoints.Children.Add(_transportStart);
            loopPoints.Children.Add(_transportEnd);
            panel.Children.Add(loopPoints);
            RegisterExternalLearnTarget(setLoopStart, new DesktopExternalLearnTarget("Set loop start", KeyboardAction.SetLoopStart));
            RegisterExternalLearnTarget(setLoopEnd, new DesktopExternalLearnTarget("Set loop end", KeyboardAction.SetLoopEnd));
        }
        // The grid stretches to the full width, and the panel stays centred inside it.
        var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(panel);
        return grid;
    }
}
