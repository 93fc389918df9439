/*
 * Builds parts of the main window's layout in code: a generic labeled card, the equalizer card and
 * the transport bar. ControlCard and BuildEqualizerCard put a header grid above their controls,
 * with the title on the left and a value or toggle on the right. The transport builders take
 * button and clock controls held in window fields and arrange them in one of two layouts: a
 * captioned combined row or a flat bar. BuildCombinedTransport runs both transport builders in
 * combined mode and stores the resulting stack in _transportControlRows.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace MelbeFen.Desktop;

public sealed partial class MainWindow
{
	/// <summary>
	/// Stacks four parts from top to bottom: a header, the main control, an optional row of scale
	/// marks and an optional action. The stack is returned bare, not wrapped in Card. When label is
	/// null, the star column stays empty and only value shows, pushed to the right.
	/// </summary>
	private Control ControlCard(
		string? label,
		Control value,
		Control control,
		string[]? scale,
		Control? action = null
	)
	{
		var header = new Grid { ColumnDefinitions = new("*,Auto") };
		if (label is not null)
		{
			header.Children.Add(SectionLabel(label));
		}

		// Placing value in the Auto column keeps it at its natural width on the right edge, while
		// the label fills the rest of the row.
		Grid.SetColumn(value, 1);
		header.Children.Add(value);
		var card = new StackPanel();
		card.Children.Add(header);
		card.Children.Add(control);
		if (scale is not null)
		{
			// Scale marks share three equal columns. Index 0 aligns left, index 1 centers and
			// every later index aligns right, so a three-entry scale such as min, mid, max lines
			// up with the ends and middle.
			var arranged = new Grid { ColumnDefinitions = new("*,*,*") };
			for (var i = 0; i < scale.Length; i++)
			{
				var mark = new TextBlock
				{
					Text = scale[i],
					Classes = { "subtle" },
					HorizontalAlignment = i switch
					{
						0 => HorizontalAlignment.Left,
						1 => HorizontalAlignment.Center,
						_ => HorizontalAlignment.Right,
					},
				};
				Grid.SetColumn(mark, i);
				arranged.Children.Add(mark);
			}

			card.Children.Add(arranged);
		}

		if (action is not null)
		{
			// The action is set to right alignment whatever alignment the caller gave it.
			action.HorizontalAlignment = HorizontalAlignment.Right;
			card.Children.Add(action);
		}

		return card;
	}

	/// <summary>
	/// Builds the card from the window's band sliders, gain readouts, preset selector and enable
	/// toggle. When includeTitle is false, the header holds only the toggle.
	/// </summary>
	private Control BuildEqualizerCard(bool includeTitle = true)
	{
		var header = new Grid { ColumnDefinitions = new("*,Auto") };
		if (includeTitle)
		{
			header.Children.Add(SectionLabel("EQUALIZER"));
		}

		Grid.SetColumn(_equalizerEnabled, 1);
		header.Children.Add(_equalizerEnabled);
		var bands = new Grid
		{
			ColumnDefinitions = new("*,*,*,*,*,*,*"),
			Margin = new(0, 7, 0, 0),
		};
		// Captions and _equalizerGainDisplays are indexed by band, so each needs at least as many
		// entries as _equalizerBands has. The grid has seven columns for these seven captions.
		var labels = new[] { "60", "150", "400", "1k", "2.4k", "6k", "14k" };
		for (var i = 0; i < _equalizerBands.Length; i++)
		{
			// Each slider is made vertical and given a fixed size. It is then stacked with its
			// gain readout above and its frequency caption below.
			_equalizerBands[i].Orientation = Orientation.Vertical;
			_equalizerBands[i].Height = 92;
			_equalizerBands[i].Width = 28;
			var columnItem = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
			columnItem.Children.Add(_equalizerGainDisplays[i]);
			columnItem.Children.Add(_equalizerBands[i]);
			columnItem.Children.Add(
				new TextBlock
				{
					Text = labels[i],
					FontSize = 10,
					Classes = { "subtle" },
					HorizontalAlignment = HorizontalAlignment.Center,
				}
			);
			Grid.SetColumn(columnItem, i);
			bands.Children.Add(columnItem);
		}

		_equalizerPreset.Margin = new(0, 9, 0, 0);
		var card = new StackPanel();
		card.Children.Add(header);
		card.Children.Add(_equalizerPreset);
		card.Children.Add(bands);
		card.Children.Add(
			new TextBlock
			{
				Text = "Drag any band to create a Custom curve",
				FontSize = 10,
				Classes = { "subtle" },
				HorizontalAlignment = HorizontalAlignment.Center,
				Margin = new(0, 5, 0, 0),
			}
		);
		// Unlike ControlCard, this result is wrapped by Card.
		return Card(card);
	}

	/// <summary>
	/// Stacks the captioned transport row above the combined nudge card, centered. The stack is
	/// kept in _transportControlRows so it can be reached after it is built.
	/// </summary>
	private Control BuildCombinedTransport()
	{
		var combinedRows = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		combinedRows.Children.Add(BuildTransport(combined: true));
		combinedRows.Children.Add(BuildNudgeCard(combined: true));
		_transportControlRows = combinedRows;
		return _transportControlRows;
	}

	/// <summary>
	/// Puts a small centered caption under a control. Each button in the combined row uses it.
	/// </summary>
	internal static StackPanel TransportCaption(Control control, string caption)
	{
		var stack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
		stack.Children.Add(control);
		stack.Children.Add(new TextBlock { Text = caption, FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center });
		return stack;
	}

	private Control BuildTransport(bool combined = false)
	{
		// The two seek buttons step by a fixed 5000 through SeekBy, with a negative step for back.
		var rewind = TransportButton(
			TransportSymbolKind.FastBack,
			() => SeekBy(-5000),
			"Scrub left fast"
		);
		var forward = TransportButton(
			TransportSymbolKind.FastForward,
			() => SeekBy(5000),
			"Scrub right fast"
		);
		// Seeks to the loop start when looping is enabled, otherwise to 0.
		var returnToStart = TransportButton(TransportSymbolKind.ReturnStart,
			() => _playback.SeekMilliseconds(_playback.LoopEnabled ? _playback.LoopStartMilliseconds : 0),
			"Return to the start or loop start");
		var stop = TransportButton(TransportSymbolKind.Stop, StopTransport, "Stop");
		var play = TransportButton(TransportSymbolKind.Play, TogglePlayPause, "Play / pause");
		// The play button is kept in a field so later code can reach it. Play and record both
		// start in the mixerNeutral state.
		_transportPlayButton = play;
		SetMixerButtonState(play, "mixerNeutral");
		SetMixerButtonState(_recordButton, "mixerNeutral");
		ToolTip.SetTip(_recordButton, "Record or stop a synchronized take");
		// Each loop-point button updates _playback first and then calls RefreshLoop, so the shown
		// loop range follows the change.
		var loopStart = Button("A", () => { _playback.SetLoopStart(); RefreshLoop(); }, "Set loop start (NumPad 1)");
		var loopEnd = Button("B", () => { _playback.SetLoopEnd(); RefreshLoop(); }, "Set loop end (NumPad 3)");
		foreach (var button in new[] { loopStart, loopEnd }) { button.Width = 32; button.Height = TransportButtonHeight; button.Padding = new(0); }
		var separator = new Separator { Width = 1, Height = 24, Margin = new(5, 3), VerticalAlignment = VerticalAlignment.Center };
		SetMixerButtonState(_transportLoopButton, "mixerLoop");
		// This button flips the _loopEnabled checkbox instead of calling _playback. An unset value
		// counts as false, so a null state becomes checked.
		_transportLoopButton.Click += (_, _) => _loopEnabled.IsChecked = !(_loopEnabled.IsChecked ?? false);
		ToolTip.SetTip(_transportLoopButton, "Enable or disable loop");
		var transportRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 4 };
		// Combined mode shows a POSITION label over the clock, followed by six captioned buttons
		// of fixed size. Record gets an extra left margin of 8 to set it apart. The separator, the
		// A/B buttons, the loop toggle and the loop range text are not placed in this layout.
		if (combined)
		{
			transportRow.Children.Clear();
			transportRow.Children.Add(new StackPanel { Margin = new(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, Children = { new TextBlock { Text = "POSITION", FontSize = 9 }, _clock } });
			foreach (var item in new[]
			{
				(Control: returnToStart, Caption: "Start"),
				(Control: rewind, Caption: "Back"),
				(Control: play, Caption: "Play / pause"),
				(Control: stop, Caption: "Stop"),
				(Control: forward, Caption: "Forward"),
				(Control: _recordButton, Caption: "Record"),
			})
			{
				var button = item.Control;
				button.Width = TransportButtonWidth;
				button.Height = TransportButtonHeight;
				button.Padding = new(0);
				if (button == _recordButton) button.Margin = new(8, 0, 0, 0);
				transportRow.Children.Add(TransportCaption(button, item.Caption));
			}
		}
		else
		{
			// Flat mode adds the controls without captions, in display order. The row ends with
			// the loop controls and a stack holding _transportStart and _transportEnd.
			foreach (var item in new Control[] { _clock, rewind, forward, returnToStart, stop, play, _recordButton, separator, loopStart, loopEnd, _transportLoopButton, new StackPanel { Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Children = { _transportStart, _transportEnd } } })
				transportRow.Children.Add(item);
		}

		_clock.FontSize = 13;
		_clock.VerticalAlignment = VerticalAlignment.Center;
		// In both modes, each transport button is registered as an external learn target, paired
		// with a display name and a KeyboardAction.
		RegisterExternalLearnTarget(rewind, new DesktopExternalLearnTarget("Seek backward", Action: MelbeFen.Core.KeyboardAction.PreviousLoop));
		RegisterExternalLearnTarget(forward, new DesktopExternalLearnTarget("Seek forward", Action: MelbeFen.Core.KeyboardAction.NextLoop));
		RegisterExternalLearnTarget(returnToStart, new DesktopExternalLearnTarget("Go to loop start", Action: MelbeFen.Core.KeyboardAction.CallLoopScene));
		RegisterExternalLearnTarget(stop, new DesktopExternalLearnTarget("Stop", Action: MelbeFen.Core.KeyboardAction.PanicStop));
		RegisterExternalLearnTarget(play, new DesktopExternalLearnTarget("Play pause", Action: MelbeFen.Core.KeyboardAction.PlayPause));
		RegisterExternalLearnTarget(_recordButton, new DesktopExternalLearnTarget("Toggle recording", Action: MelbeFen.Core.KeyboardAction.Record));
		RegisterExternalLearnTarget(loopStart, new DesktopExternalLearnTarget("Set loop start", Action: MelbeFen.Core.KeyboardAction.SetLoopStart));
		RegisterExternalLearnTarget(loopEnd, new DesktopExternalLearnTarget("Set loop end", Action: MelbeFen.Core.KeyboardAction.SetLoopEnd));
		RegisterExternalLearnTarget(_transportLoopButton, new DesktopExternalLearnTarget("Toggle loop", Action: MelbeFen.Core.KeyboardAction.ToggleLoop));
		// The row is wrapped in a top-aligned border that has the transportBar class and a
		// horizontal padding of 8.
		return new Border { Padding = new(8, 0), VerticalAlignment = VerticalAlignment.Top, Child = transportRow, Classes = { "transportBar" } };
	}
}
