/*
 * Headless Avalonia tests drive the preferences dialog and the external control window through
 * their visual trees: they find controls by text or items, raise Click events directly and poll
 * for results. PreferencesDialogTests passes test callbacks to ParityDialogs.ShowPreferences and
 * checks what the save callback receives. Its Find, Named, Click and WaitAsync helpers are also
 * used by ExternalControlStreamTests. The external control tests point MELBEFEN_MIDI_DIRECTORY and
 * MELBEFEN_MIDI_PORTS at a temporary folder and feed messages by appending hex text lines to a
 * port's ".in" file. They clear both variables in finally so that later tests do not inherit them.
 */
extern alias Pro;

using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Core;
using MelbeFen.Desktop;
using MelbeFen.Pro.Features;
using Pro::MelbeFen.Desktop;

namespace MelbeFen.Tests.Pro;

public sealed class PreferencesDialogTests
{
    /// <summary>
    /// Catalog returned by the refresh callback: two outputs, one input and an empty third list.
    /// The test expects the output id "out-phones" once "Headphones" is chosen by name.
    /// </summary>
    private static readonly AudioDeviceCatalogSnapshot Devices = new(
        [new AudioDeviceDescriptor("out-speakers", "Speakers", 2), new AudioDeviceDescriptor("out-phones", "Headphones", 2)],
        [new AudioDeviceDescriptor("in-mic", "Microphone", 1)], []);

    /// <summary>
    /// The refresh callback counts its calls and returns Devices. The last callback records each
    /// configuration it is asked to measure and reports success with 37 ms and confidence 0.9.
    /// AudioDevices starts as a default configuration, so compensation begins at 0.
    /// </summary>
    [AvaloniaFact]
    public async Task Detect_stores_the_measured_route_and_Save_keeps_the_selected_choices()
    {
        var owner = new Window();
        owner.Show();
        DesktopPreferences? saved = null;
        var measured = new List<AudioDeviceConfiguration>();
        var refreshed = 0;
        ParityDialogs.ShowPreferences(owner, DesktopPreferences.Default with { AudioDevices = new AudioDeviceConfiguration() },
            preferences => saved = preferences, () => { }, () => { }, () => { },
            () => { refreshed++; return Devices; }, _ => null!, _ => "",
            configuration =>
            {
                measured.Add(configuration);
                return Task.FromResult(new AudioLatencyCalibrationResult(true, 37, 0.9, "Detected 37 ms recording latency."));
            });
        // Single fails unless ShowPreferences opened exactly one window owned by owner.
        var dialog = owner.OwnedWindows.Single();
        await WaitAsync(() => dialog.IsVisible);

        Click(Named(dialog, "Audio"));
        // The output combo has no name to search by, so it is picked by its string items.
        // Array.IndexOf makes the selection independent of the order in Devices.
        var output = Find<ComboBox>(dialog, box => box.ItemsSource is string[] items && items.Contains("Headphones"));
        output.SelectedIndex = Array.IndexOf((string[])output.ItemsSource!, "Headphones");
        // Index 2 of the track-end combo is expected to become TrackEndBehavior.PlayNext in the
        // saved preferences.
        Find<ComboBox>(dialog, box => box.ItemsSource is string[] items && items.Contains("Play next track")).SelectedIndex = 2;
        Click(Named(dialog, "Detect settings..."));
        await WaitAsync(() => measured.Count == 1);
        Assert.Equal(1, refreshed); // "Detect settings..." measures; it does not refresh the devices
        // Detection measures the unsaved selection: the chosen output and the starting
        // compensation of 0, not a previous result.
        Assert.Equal("out-phones", measured[0].OutputDeviceId);
        Assert.Equal(0, measured[0].LatencyCompensationMilliseconds);

        Click(Named(dialog, "Storage"));
        // Index 0 of StemFileFormat is expected to save as StemFileFormat.Flac.
        Find<ComboBox>(dialog, box => box.Name == "StemFileFormat").SelectedIndex = 0;
        Click(Named(dialog, "Save"));
        // Save must both call the save callback and hide the dialog, so the test waits for both.
        await WaitAsync(() => saved is not null && !dialog.IsVisible);

        Assert.Equal(TrackEndBehavior.PlayNext, saved!.EndBehavior);
        Assert.Equal(StemFileFormat.Flac, saved.StemFileFormat);
        Assert.Equal("out-phones", saved.AudioDevices!.OutputDeviceId);
        // The saved compensation of 37 comes from the detection result and replaces the 0 the
        // dialog started with. The calibration dictionary holds exactly that one result.
        Assert.Equal(37, saved.AudioDevices.LatencyCompensationMilliseconds);
        var calibration = Assert.Single(saved.AudioLatencyCalibrations!).Value;
        Assert.Equal((37, 0.9), (calibration.CompensationMilliseconds, calibration.Confidence));
        owner.Close();
    }

    /// <summary>
    /// Starts with a manual compensation of 25 ms and a measurement callback that always fails.
    /// </summary>
    [AvaloniaFact]
    public async Task Failed_detection_keeps_the_manual_compensation_and_saves_no_calibration()
    {
        var owner = new Window();
        owner.Show();
        DesktopPreferences? saved = null;
        ParityDialogs.ShowPreferences(owner, DesktopPreferences.Default with { AudioDevices = new AudioDeviceConfiguration(LatencyCompensationMilliseconds: 25) },
            preferences => saved = preferences, () => { }, () => { }, () => { }, () => Devices, _ => null!, _ => "",
            _ => Task.FromResult(AudioLatencyCalibrationResult.Failure("Calibration signal was silent or too quiet.")));
        var dialog = owner.OwnedWindows.Single();
        await WaitAsync(() => dialog.IsVisible);

        Click(Named(dialog, "Audio"));
        Click(Named(dialog, "Detect settings..."));
        // Save is clicked only after the failure text appears, so it runs after detection has
        // finished.
        await WaitAsync(() => dialog.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == "Calibration signal was silent or too quiet."));
        Click(Named(dialog, "Save"));
        await WaitAsync(() => saved is not null);

        // A failed detection leaves 25 ms in place, and the calibration dictionary is saved empty.
        Assert.Equal(25, saved!.AudioDevices!.LatencyCompensationMilliseconds);
        Assert.Empty(saved.AudioLatencyCalibrations!);
        owner.Close();
    }

    /// <summary>
    /// Hosts only the storage page as the owner's content. The inventory callback reports a
    /// non-empty cache until clear has run once, and (0, 0) afterwards.
    /// </summary>
    [AvaloniaFact]
    public async Task Clear_Cache_clears_the_model_cache_and_OK_closes_the_result()
    {
        var owner = new Window();
        var cleared = 0;
        owner.Content = ParityDialogs.BuildStoragePreferences(new TextBox(), owner, () => cleared == 0 ? new ModelCacheInventory(4096, 2) : new ModelCacheInventory(0, 0),
            () => { cleared++; return new CacheClearResult(4096, 2); });
        owner.Show();

        Click(Named(owner, "Clear model cache..."));
        await WaitAsync(() => owner.OwnedWindows.Count == 1);
        // The first click opens a confirmation window. Its "Clear Cache" button runs the clear
        // callback and leads to a window titled "Model Cache".
        Click(Named(owner.OwnedWindows[0], "Clear Cache"));
        await WaitAsync(() => cleared == 1 && owner.OwnedWindows.SingleOrDefault()?.Title == "Model Cache");
        Click(Named(owner.OwnedWindows[0], "OK"));
        await WaitAsync(() => owner.OwnedWindows.Count == 0);

        Click(Named(owner, "Clear model cache...")); // nothing left: the result window comes at once
        await WaitAsync(() => owner.OwnedWindows.SingleOrDefault()?.Title == "Model Cache");
        // The result window for an empty cache is closed with Cancel. The test expects no owned
        // window to remain afterwards.
        Click(Named(owner.OwnedWindows[0], "Cancel"));
        await WaitAsync(() => owner.OwnedWindows.Count == 0);
        owner.Close();
    }

    /// <summary>
    /// Only effectively visible controls are searched, so controls on hidden tabs are not matched.
    /// First throws InvalidOperationException when nothing matches.
    /// </summary>
    internal static T Find<T>(Window window, Func<T, bool> match) where T : Control
    {
        window.UpdateLayout(); // a tab's content joins the visual tree at the next layout pass
        return window.GetVisualDescendants().OfType<T>().Where(control => control.IsEffectivelyVisible).First(match);
    }

    /// <summary>
    /// Matches only a button whose Content is exactly this string. Buttons with non-string content
    /// never match.
    /// </summary>
    internal static Button Named(Window window, string content) => Find<Button>(window, button => button.Content as string == content);

    /// <summary>
    /// Raises ClickEvent on the button without pointer input. Work the handler starts
    /// asynchronously is awaited separately with WaitAsync.
    /// </summary>
    internal static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Checks the condition every 25 ms, awaiting between checks so pending UI work can run. Throws
    /// TimeoutException once the limit passes, 8000 ms by default.
    /// </summary>
    internal static async Task WaitAsync(Func<bool> condition, int milliseconds = 8000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > milliseconds) throw new TimeoutException("Condition not reached.");
            await Task.Delay(25);
        }
    }
}

/// <summary>Shares the virtual MIDI port settings (environment) with the Platform.Mac tests, so it does not run beside them.</summary>
[Collection("MacPlatformTests")]
public sealed class ExternalControlStreamTests
{
    /// <summary>
    /// Learning a control and applying it must produce exactly one binding for "Test Fader", and
    /// closing the window must write the placement file.
    /// </summary>
    [AvaloniaFact]
    public async Task Learned_fader_is_applied_and_the_window_keeps_its_placement()
    {
        var folder = Directory.CreateTempSubdirectory("melbefen-pro-learn-").FullName;
        Environment.SetEnvironmentVariable("MELBEFEN_MIDI_DIRECTORY", folder);
        Environment.SetEnvironmentVariable("MELBEFEN_MIDI_PORTS", "Test Fader");
        try
        {
            ExternalControlSettings? applied = null;
            // The placement file sits in the temporary folder. The window writes it on close, and
            // the test asserts it exists.
            var placement = Path.Combine(folder, "external-control-window.json");
            // "Test Fader" is enabled. The apply callback records the settings it receives and
            // returns true.
            var window = new DesktopExternalControlWindow(new ExternalControlSettings(DeviceEnabled: new() { ["Test Fader"] = true }),
                settings => { applied = settings; return true; }, placement, () => { });
            window.Show();
            // Tab index 2 holds the row labelled "Global volume".
            Find<TabControl>(window, _ => true).SelectedIndex = 2;
            var label = Find<TextBlock>(window, text => text.Text == "Global volume");
            // The label sits in a Border cell inside a Grid. Its Learn button is the only Learn
            // button among the Borders on the same grid row.
            var cell = (Border)label.Parent!;
            var learn = ((Grid)cell.Parent!).Children.OfType<Border>().Where(border => Grid.GetRow(border) == Grid.GetRow(cell))
                .Select(border => border.Child).OfType<Button>().Single(button => button.Content as string == "Learn");
            PreferencesDialogTests.Click(learn);

            // Three messages that share the first two bytes "B0 07" and differ only in the last
            // byte. The expected binding key "B0:07" is built from those shared bytes.
            File.AppendAllText(Path.Combine(folder, "Test Fader.in"), "B0 07 10\nB0 07 20\nB0 07 30\n");
            // Apply is disabled until learning has captured a message.
            await PreferencesDialogTests.WaitAsync(() => Find<Button>(window, button => button.Content as string == "Apply").IsEnabled);
            PreferencesDialogTests.Click(Find<Button>(window, button => button.Content as string == "Apply"));

            // Exactly one continuous binding is expected for the device, targeting MasterVolume.
            var binding = Assert.Single(applied!.DeviceContinuousBindings!["Test Fader"]);
            Assert.Equal(("B0:07", ContinuousControlTarget.MasterVolume), (binding.MessageKey, binding.Target));
            window.Close();
            Assert.True(File.Exists(placement));
        }
        finally
        {
            // Runs even when an assertion fails, so the variables never leak into other tests.
            Environment.SetEnvironmentVariable("MELBEFEN_MIDI_DIRECTORY", null);
            Environment.SetEnvironmentVariable("MELBEFEN_MIDI_PORTS", null);
        }
    }

    /// <summary>
    /// Forwards to the shared helper, which forces a layout pass before searching.
    /// </summary>
    private static T Find<T>(Window window, Func<T, bool> match) where T : Control => PreferencesDialogTests.Find(window, match);

    /// <summary>
    /// A full MainWindow reads stored bindings. A message on the enabled "Test Fader" port must
    /// move the volume, and a message on the CS18 main port must produce output feedback.
    /// </summary>
    [AvaloniaFact]
    public async Task A_fader_message_on_the_enabled_surface_moves_the_bound_volume()
    {
        var folder = Directory.CreateTempSubdirectory("melbefen-pro-midi-").FullName;
        Environment.SetEnvironmentVariable("MELBEFEN_MIDI_DIRECTORY", folder);
        // The port list is separated by ';' and names both the test port and
        // Cs18AiMcu.MainPortName.
        Environment.SetEnvironmentVariable("MELBEFEN_MIDI_PORTS", "Test Fader;" + Cs18AiMcu.MainPortName);
        try
        {
            var data = Directory.CreateDirectory(Path.Combine(folder, "data")).FullName;
            // The settings are written into the data folder before MainWindow is built, so the
            // window loads them at startup.
            DesktopExternalControlStore.Save(Path.Combine(data, "external-controls.json"), new ExternalControlSettings(
                DeviceEnabled: new() { ["Test Fader"] = true, [Cs18AiMcu.MainPortName] = true },
                DeviceContinuousBindings: new() { ["Test Fader"] = [new ContinuousControlBinding("B0:07", ContinuousControlTarget.MasterVolume)] }));
            using var playback = new DesktopPlaybackService();
            var window = new MainWindow(data, playback: playback,
                publicProUpdateDiscovery: new PublicProUpdateDiscovery(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }));
            window.Show();
            // Candidate volume sliders are those ranging up to 100 and currently at 100.
            var volume = window.GetVisualDescendants().OfType<ParitySlider>().Where(slider => slider.Maximum == 100 && slider.Value == 100).ToArray();

            File.AppendAllText(Path.Combine(folder, "Test Fader.in"), "B0 07 40\n");
            // The last byte 0x40 is 64, and the expected slider value is 64 * 100 / 127 ≈ 50.39,
            // checked within 0.5.
            await PreferencesDialogTests.WaitAsync(() => volume.Any(slider => Math.Abs(slider.Value - 64 * 100d / 127) < 0.5));

            // The CS18's own master fader is followed by feedback on its output.
            var feedback = Path.Combine(folder, Cs18AiMcu.MainPortName + ".out");
            // The baseline length is read after a pause, so output written before the message is
            // not counted as its feedback.
            await Task.Delay(300);
            var before = File.ReadAllText(feedback).Length;
            File.AppendAllText(Path.Combine(folder, Cs18AiMcu.MainPortName + ".in"), "E8 00 20\n");
            await PreferencesDialogTests.WaitAsync(() => File.ReadAllText(feedback).Length > before);
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELBEFEN_MIDI_DIRECTORY", null);
            Environment.SetEnvironmentVariable("MELBEFEN_MIDI_PORTS", null);
        }
    }
}
