/*
 * Builds the loop cards for speed and pitch, the multitrack stem mixer with its recording lane,
 * and the right rail with master volume, pan and equalizer. BuildStemRow creates each lane,
 * appends a StemControls entry to _stemControls, and wires its sliders and buttons to ApplyStemMix
 * and to external-learn targets. BuildRecordingRow reuses that builder and then moves the newest
 * entry out of _stemControls into _recordingControls. Many controls are existing fields that these
 * builders place into the new layout, and some builders keep layout pieces in fields when
 * _containerLayoutEnabled is set.
 */
using Avalonia.Controls; using Avalonia.Controls.Primitives; using Avalonia.Layout; using Avalonia.Media;
using MelbeFen.Core; using MelbeFen.Pro.Features;
namespace MelbeFen.Desktop;
public sealed partial class MainWindow : Window
{
    private Control BuildLoopCards()
    { var speed = Card(ControlCard("SPEED", _speedDisplay, _speed, ["20%", "100%", _containerLayoutEnabled ? "180%" : "200%"]));
      var semitones = Card(ControlCard("PITCH  •  SEMITONES", _semitonesDisplay, _pitch, ["−12", "0", "+12"]));
      var cents = Card(ControlCard("PITCH  •  CENTS", _centsDisplay, _cents, ["−100", "0", "+100"]));
      // The "*,10,*,10,*" columns make three equal cards with 10-pixel gaps, which is why the
      // cards sit in columns 0, 2 and 4.
      return new Grid { Margin = new(0,10), ColumnDefinitions=new("*,10,*,10,*"), Children={speed, At(semitones,2), At(cents,4)} }; }

    private Control BuildStemPanel(bool includeTitle = true)
    {
        Grid layout = new() { RowDefinitions = new("Auto,Auto"), Margin = new(0, 0, 0, 5) };
        StackPanel label = new() { Orientation = Orientation.Horizontal, Children = { _stemStatus } };
        // Both inserts go to index 0, so the title is inserted last and the order ends up as
        // title, separator, status.
        if (includeTitle) { label.Children.Insert(0, new TextBlock { Text = "  •  ", Classes = { "subtle" } }); label.Children.Insert(0, SectionLabel("MULTITRACK")); }
        layout.Children.Add(label);
        // Each button is also stored in a field so that other code can change its enabled state
        // later.
        Button create = _createStemsButton = Button("Create stems", async () => await CreateStemsAsync()); create.Height=25; create.Padding=new(7,1); create.Margin=new(0,0,5,0);
        // Cancel starts disabled, and the null-conditional call does nothing when no cancellation
        // source exists.
        Button cancel = _cancelStemsButton = Button("Cancel", () => _stemCreationCancellation?.Cancel()); cancel.IsEnabled=false; cancel.Height=25; cancel.Padding=new(7,1); cancel.Margin=new(0,0,7,0);
        // The folder button is enabled only when a stem folder is known and it holds exactly six
        // files, the same count as the separated lanes after Main in the list below.
        Button open = _openStemsFolderButton = Button("Open stems folder", async () => await OpenStemsFolderAsync()); open.Height=25; open.Padding=new(7,1); open.Margin=new(0,0,7,0); open.IsEnabled=_stemFolder!=null && _stemFolderFiles.Count==6;
        ToolTip.SetTip(open, "Open the folder containing this track's loaded stems to copy or drag into your DAW");
        WrapPanel stemButtons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 5, 0, 0), Children = { create, cancel, open, CreateCacheSelectionButton(), _stemsEnabled } };
        Grid.SetRow(stemButtons, 1); layout.Children.Add(stemButtons);
        StackPanel panel = new();
        panel.Children.Add(layout);
        // Each BuildStemRow call appends to _stemControls, so this order fixes the lane indices:
        // Main is entry 0 and Other is entry 6. A colour saved in preferences under the lane name
        // replaces the default hex.
        foreach (var (name, color) in new[] { ("Main", "#65B9FF"), ("Drums", "#FF6B6B"), ("Bass", "#4DD0E1"), ("Guitar", "#FFD166"), ("Piano", "#B388FF"), ("Vocal", "#66E08A"), ("Other", "#FF9F43") })
        {
            var row = BuildStemRow(name, _preferences.StemColors.TryGetValue(name, out var hex) ? hex : color);
            // Only the Main lane is enabled when it is built, and every separated stem lane starts
            // disabled.
            row.IsEnabled = name == "Main";
            panel.Children.Add(row);
        }
        // The recording lane reads its saved colour under the key "Recording", even though its
        // label reads "Audio".
        panel.Children.Add(BuildRecordingRow(_preferences.StemColors.TryGetValue("Recording", out var recordingHex) ? recordingHex : "#F06292"));
        // This call runs after all rows are built, so the refresh sees the complete lane list and
        // the recording controls.
        RefreshStemControlPresentation();
        return Card(panel);
    }

    private Control BuildRecordingRow(string color)
    {
        var row = BuildStemRow("Audio", color);
        // BuildStemRow has just appended this row, so ^1 is the recording lane. Removing it keeps
        // _stemControls to the seven mixer lanes, and the recording lane is held only in
        // _recordingControls.
        _recordingControls = _stemControls[^1];
        _stemControls.RemoveAt(_stemControls.Count - 1);
        _recordingControls.Label.Text = "Audio";
        ToolTip.SetTip(_recordButton, "Record or stop a synchronized take");
        _recordingControls.Label.ContextMenu = new ContextMenu { ItemsSource = new object[] { _normalizeAudioMenu = MenuItem("Normalize Audio peak to 0 dBFS", async () => await NormalizeRecordingAsync()), _removeAudioNormalizationMenu = MenuItem("Remove Audio peak normalization", ResetRecordingNormalization), new Separator(), MenuItem("Open audio folder", OpenRecordingFolder), MenuItem("Clear audio", async () => await ClearAudioAsync()) } };
        // The normalize items are refreshed on both Opening and Opened, so their enabled state
        // matches the current recording each time the menu appears.
        _recordingControls.Label.ContextMenu.Opening += (_, _) => UpdateNormalizationAvailability();
        _recordingControls.Label.ContextMenu.Opened += (_, _) => UpdateNormalizationAvailability();
        SelectMasterTarget();
        return row;
    }

    private Control BuildStemRow(string name, string color)
    {
        // Column widths: 57 for the label, the waveform fills the remaining space, 82 each for the
        // volume and pan sliders, and 32 each for mute and solo.
        Grid grid = new() { Height = 32, Margin = new(0, 1), ColumnDefinitions = new("57,*,82,82,32,32") };
        TextBlock label = new() { Text = name, Foreground = Brush.Parse(color), FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        Border labelBorder = new() { BorderThickness=new(1), BorderBrush=Brushes.Transparent, Padding=new(4,2), Child=label };
        grid.Children.Add(labelBorder);
        StemWaveformView wave = new() { WaveColor = Brush.Parse(color), Margin = new(3) };
        Grid.SetColumn(wave, 1); grid.Children.Add(wave);
        // Volume runs from 0 to 100 and starts and resets at 100. Pan runs from -1 to 1 and starts
        // centred at 0.
        ParitySlider volume = new() { Minimum = 0, Maximum = 100, Value = 100, ResetValue = 100 }, pan = new() { Minimum = -1, Maximum = 1, Value = 0 };
        var volumeControl = StemSlider("VOL", volume); var panControl = StemSlider("PAN", pan);
        Grid.SetColumn(volumeControl, 2); Grid.SetColumn(panControl, 3); grid.Children.Add(volumeControl); grid.Children.Add(panControl);
        Button mute = new() { Content = "M", Width = 28, Height = 26, Padding = new(0), HorizontalContentAlignment=HorizontalAlignment.Center, VerticalContentAlignment=VerticalAlignment.Center }, solo = new() { Content = "S", Width = 28, Height = 26, Padding = new(0), HorizontalContentAlignment=HorizontalAlignment.Center, VerticalContentAlignment=VerticalAlignment.Center };
        Grid.SetColumn(mute, 4); Grid.SetColumn(solo, 5); grid.Children.Add(mute); grid.Children.Add(solo);
        var controls = new StemControls(name, grid, labelBorder, label, wave, volume, pan, mute, solo);
        _stemControls.Add(controls);
        label.PointerPressed += (_, _) => HandleMixerLaneLabelClick(controls);
        wave.PointerPressed += (_, _) => SelectMixerLane(controls, true);
        // The clock is refreshed right after the seek, so the time display follows a click on the
        // waveform.
        wave.SeekRequested += (_, milliseconds) => { _playback.SeekMilliseconds(milliseconds); RefreshClock(); };
        wave.DoubleTapped += (_, _) => ShowStemInMainWaveform(controls);
        label.DoubleTapped += (_, _) => ShowStemInMainWaveform(controls);
        // These learn targets name the selected lane, not this particular row, so one mapping
        // drives whichever lane is selected.
        RegisterExternalLearnTarget(volume, new(
            "Multitrack: selected lane volume",
            ContinuousTarget: ContinuousControlTarget.LaneVolume));
        RegisterExternalLearnTarget(pan, new(
            "Multitrack: selected lane pan",
            ContinuousTarget: ContinuousControlTarget.LanePan));
        RegisterExternalLearnTarget(mute, new("Multitrack: selected lane mute", Action: KeyboardAction.LaneMute));
        RegisterExternalLearnTarget(solo, new("Multitrack: selected lane solo", Action: KeyboardAction.LaneSolo));
        // While _applyingMultitrackPreset is set, value changes skip ApplyStemMix, so loading a
        // preset does not remix after every slider it sets.
        volume.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty && !_applyingMultitrackPreset) { ApplyStemMix(); } };
        pan.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty && !_applyingMultitrackPreset) { ApplyStemMix(); } };
        mute.Click += (_, _) => ToggleLaneMute(controls);
        // Turning solo on also clears this lane's mute, while turning solo off leaves mute as it
        // was. The mix is then reapplied in both cases.
        solo.Click += (_, _) => { controls.Soloed = !controls.Soloed; if (controls.Soloed) { controls.Muted = false; } ApplyStemMix(); };
        return grid;
    }

    private static StackPanel StemSlider(string label, ParitySlider slider)
    {
        return new StackPanel { Margin = new(5, 0), Children = { new TextBlock { Text = label, FontSize = 9, Classes = { "subtle" } }, slider } };
    }

    private Control BuildRightRail()
    {
        StackPanel rail = new();
        _mute.HorizontalAlignment = HorizontalAlignment.Right;
        rail.Children.Add(RailCard(BuildVolumeCard()));
        rail.Children.Add(RailCard(BuildPanCard()));
        rail.Children.Add(BuildEqualizerCard());
        return new ScrollViewer { VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Padding = new(0, 0, 16, 0), Content = rail };
    }
    /// <summary>
    /// The 8-pixel bottom margin spaces out the cards stacked in the rail.
    /// </summary>
    private static Border RailCard(Control child) { var card=Card(child); card.Margin=new(0,0,0,8); return card; }

    private Control BuildVolumeCard(bool includeTitle = true)
    {
        var header=new Grid { ColumnDefinitions=new("Auto,*,Auto") };
        var titleRow=new StackPanel { Orientation=Orientation.Horizontal, Spacing=6 };
        if(includeTitle)titleRow.Children.Add(SectionLabel("VOLUME"));
        titleRow.Children.Add(_volumeMode);
        // BuildRightRail sets _mute to Right alignment before it calls this method, so this Center
        // setting is the one that stays.
        ToolTip.SetTip(_mute, "Mute all output"); _mute.HorizontalAlignment=HorizontalAlignment.Center;
        var headerRow=new StackPanel { Children={titleRow, _mute }};
        header.Children.Add(headerRow);
        // In container layout, the header row and the meter cell are kept in fields so that they
        // can be reached after this card is built.
        if(_containerLayoutEnabled)_studyVolumeHeader=headerRow;
        Grid.SetColumn(_volumeDisplay,2); header.Children.Add(_volumeDisplay);
        // Setting Height to NaN clears any fixed height, so the vertical slider stretches with its
        // cell while keeping at least 60 pixels.
        _volume.Orientation=Orientation.Vertical; _volume.Height=double.NaN; _volume.MinHeight=60; _volume.VerticalAlignment=VerticalAlignment.Stretch; _volume.HorizontalAlignment=HorizontalAlignment.Center;
        // The star columns on both sides centre the slider and the stereo meter, with an 8-pixel
        // gap between them.
        var meterCell=new Grid { RowDefinitions=new("*"), ColumnDefinitions=new("*,Auto,8,Auto,*"), Margin=new(0,7,0,2), Children={At(_volume,1), At(_stereoMeter,3)} };
        if(_containerLayoutEnabled)_studyVolumeControls=meterCell;
        // The meter cell goes into row 1, the star row, so it takes all the height left below the
        // header.
        return new Grid { RowDefinitions=new("Auto,*"), Children={header, At(meterCell,0,1)} };
    }

    private Control BuildPanCard(bool includeTitle = true)
    {
        var header=new Grid { ColumnDefinitions=new("*,Auto") };
        if(includeTitle)header.Children.Add(SectionLabel("PAN"));
        Grid.SetColumn(_masterPanDisplay,1); header.Children.Add(_masterPanDisplay);
        return new StackPanel { Children={header, _masterPan} };
    }

}
