/*
 * Tests the Pro program at three levels. A child dotnet process checks native runtime
 * verification. Headless MainWindow tests cover playback, loops, speed, session restore,
 * shortcuts, playlists, the authorization gate and the song and layout editors. Plain unit tests
 * cover loop export, layout presets, open-with requests, update discovery against a local
 * HttpListener, the single-instance handoff and waveform alignment. WAV input comes from
 * ProTestAudio.WriteSine, and outputs are read back through NormalizedAudioImporterCheck for
 * duration and peak. ProMainWindowTests keeps its own Find, which skips the layout pass the
 * preferences helper makes.
 */
extern alias Pro;

using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using MelbeFen.Desktop;
using Pro::MelbeFen.Desktop;
using NAudio.Wave;

namespace MelbeFen.Tests.Pro;

public sealed class ProProgramTests
{
    [Fact]
    public void Verify_native_runtime_prints_the_manifest_and_fails_after_a_runtime_file_changes()
    {
        // The Pro program, run from a folder that holds a copy of its ffmpeg runtime beside links to everything else.
        var build = AppContext.BaseDirectory;
        var folder = Directory.CreateTempSubdirectory("melbefen-pro-runtime-").FullName;
        // Every build entry except the ffmpeg folder and the main dll is linked. Those two are
        // copied, so changing the runtime file alters only the copy, never the build output.
        foreach (var entry in Directory.EnumerateFileSystemEntries(build).Where(entry => Path.GetFileName(entry) is not ("ffmpeg" or "MelbeFen.Desktop.dll")))
            File.CreateSymbolicLink(Path.Combine(folder, Path.GetFileName(entry)), entry);
        File.Copy(Path.Combine(build, "MelbeFen.Desktop.dll"), Path.Combine(folder, "MelbeFen.Desktop.dll"));
        Directory.CreateDirectory(Path.Combine(folder, "ffmpeg"));
        foreach (var file in Directory.EnumerateFiles(Path.Combine(build, "ffmpeg")))
            File.Copy(file, Path.Combine(folder, "ffmpeg", Path.GetFileName(file)));
        // When the build folder has no runtimeconfig under the Desktop name, the test runner's one
        // is copied under that name so dotnet can start the dll.
        if (!File.Exists(Path.Combine(folder, "MelbeFen.Desktop.runtimeconfig.json")))
            File.Copy(Path.Combine(build, "MelbeFen.Tests.runtimeconfig.json"), Path.Combine(folder, "MelbeFen.Desktop.runtimeconfig.json"));

        // The first run must succeed and print a JSON manifest on standard output.
        var (exit, output) = Run(folder);
        Assert.Equal(0, exit);
        using (var manifest = JsonDocument.Parse(output))
        {
            Assert.False(manifest.RootElement.GetProperty("DevelopmentOverridesEnabled").GetBoolean());
            // 64 characters is the length of a SHA-256 digest written in hex.
            Assert.Equal(64, manifest.RootElement.GetProperty("ManifestSha256").GetString()!.Length);
            Assert.Equal("ffmpeg", manifest.RootElement.GetProperty("Files")[0].GetProperty("Name").GetString());
        }

        // Appending a line changes the copied ffmpeg file's content, and verification must then
        // exit with 1.
        File.AppendAllText(Path.Combine(folder, "ffmpeg", "ffmpeg"), "\n# changed\n");
        Assert.Equal(1, Run(folder).Exit);
    }

    /// <summary>
    /// Runs the copied dll with --verify-native-runtime and returns the exit code and standard
    /// output. Standard error is read and discarded.
    /// </summary>
    private static (int Exit, string Output) Run(string folder)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(folder, "MelbeFen.Desktop.dll"));
        start.ArgumentList.Add("--verify-native-runtime");
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}

public sealed class ProMainWindowTests
{
    [AvaloniaFact]
    public async Task Window_opens_a_track_plays_loops_changes_speed_and_restores_its_session()
    {
        var data = Directory.CreateTempSubdirectory("melbefen-pro-session-").FullName;
        // 4 s of sine, so the loaded length must fall within 3950..4050 ms.
        var track = ProTestAudio.WriteSine(seconds: 4);
        var playback = new DesktopPlaybackService();
        var window = CreateWindow(data, playback);
        await ShowAsync(window);
        window.OpenStartupPaths([track]);
        Assert.InRange(playback.LengthMilliseconds, 3950, 4050);

        // A Space press and release starts playback.
        window.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        window.KeyRelease(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        await WaitAsync(() => playback.PositionMilliseconds > 300);
        Assert.Equal(MelbeFen.Audio.SoundTouch.AudioOutputState.Playing, playback.State);

        Click(Find<Button>(window, button => ToolTip.GetTip(button) is string tip && tip.StartsWith("Set loop start")));
        // Waiting until 600 ms past the loop start ensures the loop is at least 500 ms long when
        // the end is set.
        await WaitAsync(() => playback.PositionMilliseconds > playback.LoopStartMilliseconds + 600);
        Click(Find<Button>(window, button => ToolTip.GetTip(button) is string tip && tip.StartsWith("Set loop end")));
        Click(Find<Button>(window, button => ToolTip.GetTip(button) is "Enable or disable loop"));
        Assert.True(playback.LoopEnabled);
        var (loopStart, loopEnd) = (playback.LoopStartMilliseconds, playback.LoopEndMilliseconds);
        Assert.True(loopEnd - loopStart >= 500, $"{loopStart}..{loopEnd}");
        await Task.Delay(1200);
        // After 1200 ms of looped playback the position must still lie between the loop points,
        // with 150 ms tolerance past the end.
        Assert.InRange(playback.PositionMilliseconds, loopStart, loopEnd + 150);

        // The speed slider is the one with a minimum of 0.2, and 0.5 shows as "50%".
        Find<ParitySlider>(window, slider => slider.Minimum == .2).Value = .5;
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "50%");
        var equalizer = CardMenuItem(window, "equalizer");
        // IsChecked is set before the click, so the restored window must show the equalizer card
        // as hidden.
        equalizer.IsChecked = false;
        Click(equalizer);

        // Closing saves the session into data. A new playback service and window on the same
        // folder must restore the playlist, loop points, speed and card visibility.
        window.Close();
        playback.Dispose();

        var restoredPlayback = new DesktopPlaybackService();
        var restored = CreateWindow(data, restoredPlayback);
        restored.Show();
        await WaitAsync(() => restoredPlayback.LengthMilliseconds > 0);
        Assert.Equal([Path.GetFileName(track)], Playlist(restored));
        Assert.Equal((loopStart, loopEnd), (restoredPlayback.LoopStartMilliseconds, restoredPlayback.LoopEndMilliseconds));
        Assert.Equal(.5, Find<ParitySlider>(restored, slider => slider.Minimum == .2).Value, 3);
        Assert.False(CardMenuItem(restored, "equalizer").IsChecked);
        restored.Close();
        restoredPlayback.Dispose();
    }

    [AvaloniaFact]
    public async Task Enter_assigned_in_the_shortcut_editor_acts_in_the_window()
    {
        var data = Directory.CreateTempSubdirectory("melbefen-pro-keys-").FullName;
        using var playback = new DesktopPlaybackService();
        var window = CreateWindow(data, playback);
        await ShowAsync(window);
        window.OpenStartupPaths([ProTestAudio.WriteSine(seconds: 2)]);

        // The Options menu is read through its ItemsSource, and the shortcuts item is clicked
        // directly.
        Click(((IEnumerable<object>)Find<MenuItem>(window, item => item.Header as string == "_Options").ItemsSource!)
            .OfType<MenuItem>().Single(item => item.Header as string == "_Keyboard shortcuts..."));
        await WaitAsync(() => window.OwnedWindows.Count == 1);
        var editor = window.OwnedWindows[0];
        var rows = Find<ListBox>(editor, _ => true);
        // Picks the row whose text starts with "Reset Speed ".
        rows.SelectedItem = rows.ItemsSource!.Cast<object>().First(row => row.ToString()!.StartsWith("Reset Speed "));
        Click(Find<Button>(editor, button => button.Content as string == "Change primary"));
        // While the primary shortcut is being changed, a KeyDown for Enter on the editor becomes
        // the new key.
        editor.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Click(Find<Button>(editor, button => button.Content as string == "Save"));
        await WaitAsync(() => window.OwnedWindows.Count == 0);

        var speed = Find<ParitySlider>(window, slider => slider.Minimum == .2);
        speed.Value = .5;
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
        window.KeyRelease(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
        // After saving, Enter in the main window resets the speed from 0.5 back to 1.
        Assert.Equal(1, speed.Value);
        window.Close();
    }

    [AvaloniaTheory]
    [InlineData("list.m3u8")]
    [InlineData("list.m3u")]
    [InlineData("list.xspf")]
    public async Task Saved_playlist_opens_with_its_tracks(string name)
    {
        var data = Directory.CreateTempSubdirectory("melbefen-pro-playlist-").FullName;
        string[] tracks = [ProTestAudio.WriteSine(seconds: 1), ProTestAudio.WriteSine(seconds: 1, frequency: 660)];
        var playlist = Path.Combine(data, "lists", name);
        Directory.CreateDirectory(Path.GetDirectoryName(playlist)!);
        using var playback = new DesktopPlaybackService();
        // The save picker returns the fixed playlist path without a dialog.
        var window = CreateWindow(data, playback, _ => Task.FromResult<string?>(playlist));
        await ShowAsync(window);
        window.OpenStartupPaths(tracks);

        Click(FileMenuItem(window, "_Save Playlist..."));
        await WaitAsync(() => File.Exists(playlist));
        Click(FileMenuItem(window, "_Clear Playlist"));
        await WaitAsync(() => Playlist(window).Length == 0);

        await window.OpenExternalPlaylistAsync(playlist);
        // Saving, clearing and reopening must give back both track names in their original order,
        // with a track loaded.
        Assert.Equal(tracks.Select(Path.GetFileName), Playlist(window));
        Assert.True(playback.LengthMilliseconds > 0);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Playlist_with_a_missing_track_is_refused_and_the_current_playlist_kept()
    {
        var data = Directory.CreateTempSubdirectory("melbefen-pro-playlist-").FullName;
        var track = ProTestAudio.WriteSine(seconds: 1);
        var playlist = Path.Combine(data, "broken.m3u8");
        // The first entry is an existing track and the second, "missing.wav", does not exist.
        File.WriteAllLines(playlist, ["#EXTM3U", track, "missing.wav"]);
        using var playback = new DesktopPlaybackService();
        var window = CreateWindow(data, playback);
        await ShowAsync(window);
        window.OpenStartupPaths([track]);

        await window.OpenExternalPlaylistAsync(playlist);
        // The refused playlist leaves the current playlist unchanged and shows a message starting
        // "Could not open playlist".
        Assert.Equal([Path.GetFileName(track)], Playlist(window));
        await WaitAsync(() => window.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text?.StartsWith("Could not open playlist") == true));

        // Removing the kept track while it plays stops it and leaves no track loaded.
        window.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        window.KeyRelease(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        await WaitAsync(() => playback.State == MelbeFen.Audio.SoundTouch.AudioOutputState.Playing);
        Click(Find<Button>(window, button => ToolTip.GetTip(button) is "Remove selected track"));
        Assert.Empty(Playlist(window));
        Assert.NotEqual(MelbeFen.Audio.SoundTouch.AudioOutputState.Playing, playback.State);
        // With no track loaded, "Use existing stems..." is disabled.
        Assert.False(Find<Button>(window, button => button.Content as string == "Use existing stems...").IsEnabled);
        window.Close();
    }

    [AvaloniaTheory]
    [InlineData("Create stems")]
    [InlineData("Record or stop a synchronized take")]
    public async Task Pro_work_is_refused_without_authorization(string control)
    {
        var data = Directory.CreateTempSubdirectory("melbefen-pro-gate-").FullName;
        using var playback = new DesktopPlaybackService();
        var window = CreateWindow(data, playback);
        await ShowAsync(window);
        window.OpenStartupPaths([ProTestAudio.WriteSine(seconds: 1)]);

        // A control matches by its Content or by its tooltip text.
        Click(Find<Button>(window, button => button.Content as string == control || ToolTip.GetTip(button) as string == control));
        await WaitAsync(() => window.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == DesktopPlaybackService.ProOperationAuthorizationMessage));
        // The refusal must show the authorization message and start no capture.
        Assert.False(playback.IsCapturing);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Song_editor_continues_an_existing_song_and_saves_it()
    {
        var song = ProTestAudio.WriteSine(seconds: 1);
        var saved = Path.Combine(Path.GetDirectoryName(song)!, "edited.ogg");
        // The first place chosen cannot be written (its folder is a file); the take is then saved to the second.
        var places = new Queue<string>([Path.Combine(song, "edited.ogg"), saved]);
        using var playback = new DesktopPlaybackService();
        var owner = new Window();
        owner.Show();
        var editor = new NewSongRecordingWindow(playback, new MelbeFen.Audio.SoundTouch.AudioDeviceConfiguration(), 5, false, null)
        {
            SavePathPicker = _ => Task.FromResult<string?>(places.Dequeue())
        };
        // The existing song is loaded before the dialog is shown.
        await editor.LoadExistingSongAsync(song);
        // The returned task completes with the dialog result when the editor closes.
        var result = editor.ShowDialog<NewSongRecordingResult?>(owner);
        var record = Find<Button>(editor, button => button.Content as string == "Record");
        Click(record);
        await WaitAsync(() => playback.IsCapturing);
        await WaitAsync(() => record.Content as string == "Stop");
        // Records for roughly 700 ms after the button reads "Stop".
        await Task.Delay(700);
        var save = Find<Button>(editor, button => button.Content as string == "Save...");
        Click(save);
        await WaitAsync(() => editor.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text?.StartsWith("Could not save the song") == true));
        // After the failed save, Save stays enabled so the next click can try the second path.
        Assert.True(save.IsEnabled);
        Click(save);
        var song2 = await result.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(saved, song2?.Path);
        Assert.False(playback.IsCapturing);
        using var check = new NormalizedAudioImporterCheck(saved);
        // The range lies above the 1 s source, allowing for the saved song to extend it with the
        // recorded take.
        Assert.InRange(check.Duration.TotalMilliseconds, 1500, 3000);
    }

    [AvaloniaFact]
    public async Task Layout_editor_adds_a_container_in_free_space_and_the_layout_reloads()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("melbefen-pro-layout-").FullName, "containers.json");
        // Builds a fresh card for every card key in the default layout. Each dashboard gets new
        // controls, because an Avalonia control can have only one parent.
        Dictionary<string, DashboardCard> Cards() => ContainerLayout.CreateDefault().Containers().SelectMany(node => node.Cards)
            .ToDictionary(key => key, key => new DashboardCard(key, key.ToUpperInvariant(), new TextBlock { Text = key }, default));
        var dashboard = new ContainerDashboard(Cards(), path) { Height = 1600 };
        var window = new Window { Width = 1400, Height = 1700, Content = dashboard };
        window.Show();
        dashboard.SetEditing(true);
        window.UpdateLayout();
        var before = dashboard.Document.Containers().Count();

        // Maps the dashboard point (40, 1500) into window coordinates for the headless mouse
        // events. The test expects that point to be free space at this size.
        var free = dashboard.TranslatePoint(new Point(40, 1500), window)!.Value;
        window.MouseDown(free, MouseButton.Right);
        window.MouseUp(free, MouseButton.Right);
        // Right-clicking free space while editing offers exactly one item, "Add container here".
        var add = ((IEnumerable<object>)((ContextMenu)dashboard.ContextMenu!).ItemsSource!).OfType<MenuItem>().Single();
        Assert.Equal("Add container here", add.Header);
        Click(add);
        await WaitAsync(() => dashboard.Document.Containers().Count() == before + 1);

        // A new dashboard on the same path reads the saved file. It must hold one more container
        // and be in freeform mode.
        var reloaded = new ContainerDashboard(Cards(), path);
        Assert.Equal(before + 1, reloaded.Document.Containers().Count());
        Assert.True(reloaded.Document.Freeform);
        window.Close();
    }

    /// <summary>
    /// Every window gets its own data folder and a loopback update address. The optional picker
    /// replaces the playlist save dialog.
    /// </summary>
    private static MainWindow CreateWindow(string data, DesktopPlaybackService playback, Func<Avalonia.Platform.Storage.FilePickerSaveOptions, Task<string?>>? savePicker = null)
        => new(data, productionLayout: true, playback: playback, playlistSavePathPicker: savePicker,
            publicProUpdateDiscovery: new PublicProUpdateDiscovery(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }));

    private static async Task ShowAsync(Window window)
    {
        window.Show();
        await Task.Delay(400); // the window restores its bounds 200 ms after it opens
    }

    /// <summary>
    /// The playlist is the ListBox whose ItemsSource is a string array.
    /// </summary>
    private static string[] Playlist(Window window)
        => Find<ListBox>(window, list => list.ItemsSource is string[]).ItemsSource!.Cast<string>().ToArray();

    private static MenuItem FileMenuItem(Window window, string header)
        => ((IEnumerable<object>)Find<MenuItem>(window, item => item.Header as string == "_File").ItemsSource!)
            .OfType<MenuItem>().Single(item => item.Header as string == header);

    /// <summary>
    /// Follows View, then "Show / hide cards", to the item named after the card.
    /// </summary>
    private static MenuItem CardMenuItem(Window window, string card)
        => ((IEnumerable<object>)((IEnumerable<object>)Find<MenuItem>(window, item => item.Header as string == "_View").ItemsSource!)
            .OfType<MenuItem>().Single(item => item.Header as string == "Show / hide cards").ItemsSource!)
            .OfType<MenuItem>().Single(item => item.Header as string == card);

    /// <summary>
    /// Unlike the preferences helper, this Find makes no layout pass first.
    /// </summary>
    private static T Find<T>(Window window, Func<T, bool> match) where T : Control
        => window.GetVisualDescendants().OfType<T>().Where(control => control.IsEffectivelyVisible).First(match);

    /// <summary>
    /// Menu items take MenuItem.ClickEvent, and every other control takes Button.ClickEvent.
    /// </summary>
    private static void Click(Control control)
        => control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    /// <summary>
    /// Polls every 25 ms and throws TimeoutException once the limit passes, 8000 ms by default.
    /// </summary>
    private static async Task WaitAsync(Func<bool> condition, int milliseconds = 8000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > milliseconds) throw new TimeoutException("Condition not reached.");
            await Task.Delay(25);
        }
    }
}

public sealed class ProFileTests
{
    /// <summary>
    /// A gain of 4 on a 0.5 sine would peak at 2.0. With normalization the peak must land between
    /// 0.9 and the ceiling, and the ceiling is looser for .ogg.
    /// </summary>
    [Theory]
    [InlineData(".wav", 1.0001)]
    [InlineData(".aiff", 1.0001)]
    [InlineData(".ogg", 1.05)]
    public async Task Loop_export_writes_the_range_with_gain_kept_within_full_scale(string extension, double ceiling)
    {
        var source = ProTestAudio.WriteSine(seconds: 3, amplitude: .5);
        var target = Path.Combine(Path.GetDirectoryName(source)!, "loop" + extension);
        // Exports the range from 1000 to 2000 ms, so the result must last about 1000 ms
        // (980..1060).
        await new LoopExporter().ExportAsync(source, target, 1000, 2000, gain: 4, normalizeOutput: true);
        using var check = new NormalizedAudioImporterCheck(target);
        Assert.InRange(check.Duration.TotalMilliseconds, 980, 1060);
        Assert.InRange(check.Peak, .9, ceiling);
    }

    [Fact]
    public void Layout_presets_are_embedded_and_hold_every_expected_card()
    {
        // For every preset, cards are unique and include "transport". "nudge" appears in every
        // preset except "Four Columns", and there are 11 other cards.
        foreach (var name in ContainerDashboard.PresetNames)
        {
            var layout = ContainerDashboard.Preset(name);
            var cards = layout.Containers().SelectMany(node => node.Cards).ToArray();
            Assert.Equal(cards.Length, cards.Distinct().Count());
            Assert.Contains("transport", cards);
            Assert.Equal(name != "Four Columns", cards.Contains("nudge"));
            Assert.Equal(11, cards.Count(card => card != "nudge"));
        }
        // Invalid JSON must still parse, giving a layout whose main container is named "Main
        // columns".
        Assert.Equal("Main columns", ContainerLayout.Parse("{ not json", ["playlist"]).Main.Name);
    }

    /// <summary>
    /// Mixed audio and text keeps the 2 audio paths. A lone .xspf file is opened as a playlist. A
    /// playlist given together with audio is not treated as one, and only 1 path is kept.
    /// </summary>
    [Theory]
    [InlineData(new[] { "a.mp3", "b.flac", "notes.txt" }, false, 2)]
    [InlineData(new[] { "set.xspf" }, true, 1)]
    [InlineData(new[] { "set.m3u8", "a.wav" }, false, 1)]
    public void Open_with_request_keeps_audio_or_one_playlist(string[] arguments, bool playlist, int count)
    {
        var request = OpenWithRequest.Create(arguments, "/music");
        Assert.Equal(playlist, request.IsPlaylist);
        Assert.Equal(count, request.Paths.Length);
        // Relative arguments are resolved under the given folder.
        Assert.All(request.Paths, path => Assert.StartsWith(Path.GetFullPath("/music"), path));
        // 257 arguments are refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => OpenWithRequest.Create(Enumerable.Range(0, 257).Select(i => $"{i}.wav"), "/music"));
    }

    [Theory]
    [InlineData("linux-x64", 2, true)]
    [InlineData("win-x64", 2, false)]
    [InlineData("linux-x64", 1, false)]
    public async Task Public_release_is_offered_only_for_this_build_and_a_newer_revision(string rid, int revision, bool offered)
    {
        // The manifest version uses only the first three parts of the assembly version.
        var build = new Version(AppIdentity.AssemblyVersion);
        var version = $"{build.Major}.{build.Minor}.{build.Build}";
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["schema"] = 1, ["product"] = PublicProReleaseTrust.Product, ["edition"] = PublicProReleaseTrust.Edition,
            ["channel"] = PublicProReleaseTrust.Channel, ["rid"] = rid, ["version"] = version, ["releaseRevision"] = revision,
            ["minimumVersion"] = null, ["minimumReleaseRevision"] = null, ["releasedUtc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["assets"] = new Dictionary<string, object> { [$"MelbeFen-Pro-{rid}-{version}.zip"] = new { sha256 = new string('a', 64), size = 10 } }
        });
        // Binding to port 0 obtains a free loopback port, which is released again so HttpListener
        // can claim it.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new System.Net.HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // Serves exactly one request and checks that it asks for the public channel manifest.
        var serving = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            Assert.Equal("/releases/public-channel/manifest-v1.json", context.Request.Url!.AbsolutePath);
            context.Response.ContentLength64 = manifest.Length;
            await context.Response.OutputStream.WriteAsync(manifest);
            context.Response.Close();
        });
        using var discovery = new PublicProUpdateDiscovery(new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") });
        // The caller is on revision 1 of linux-x64. Only the manifest for linux-x64 at revision 2
        // is offered.
        var result = await discovery.CheckAsync(version, 1, "linux-x64");
        // Awaiting the server task raises any assertion failure from inside it.
        await serving;
        Assert.Equal(offered, result.IsAvailable);
        Assert.Equal(offered, result.Release?.ReleaseRevision == revision);
    }

    [Fact]
    public async Task Second_instance_hands_its_files_to_the_first_and_ends()
    {
        var data = Directory.CreateTempSubdirectory("melbefen-pro-instance-").FullName;
        var track = ProTestAudio.WriteSine(seconds: 1);
        // The first Enter becomes the owner, with exit code 0 and the track as its initial
        // request.
        using var owner = WindowsOpenWithHost.Enter(data, [track], _ => { }, out var ownerExit)!;
        Assert.Equal(0, ownerExit);
        Assert.Equal([track], owner.InitialRequest!.Paths);
        var received = new TaskCompletionSource<OpenWithRequest>();
        // The handler records the request, completes it on another task and answers "queued".
        owner.Start((request, token) =>
        {
            received.TrySetResult(request);
            _ = Task.Run(() => owner.Complete(request.Id));
            return Task.FromResult("queued");
        });

        string? failure = null;
        // The second Enter returns null with exit 0 and reports no failure. Only the audio track
        // reaches the first instance, because notes.txt is dropped.
        var second = await Task.Run(() => WindowsOpenWithHost.Enter(data, [track, "notes.txt"], message => failure = message, out var exit) is null ? exit : -1);
        Assert.Equal(0, second);
        Assert.Null(failure);
        Assert.Equal([track], (await received.Task).Paths);
    }

    [Fact]
    public void Recording_peaks_start_at_the_recorded_frame()
    {
        // With 10 slots over 10 000 ms, each slot spans 1000 ms. The start frame 96 000 at 48 000
        // Hz is 2000 ms, so the take begins at slot 2. Two peaks over 4000 ms of wall time give
        // 2000 ms each, filling slots 2–3 with 1 and 4–5 with .5.
        var aligned = RecordingWaveformAlignment.Align([1f, .5f], count: 10, lengthMilliseconds: 10_000,
            startFrame: 48_000 * 2, wallMilliseconds: 4_000, sampleRate: 48_000);
        Assert.Equal([0f, 0f, 1f, 1f, .5f, .5f, 0f, 0f, 0f, 0f], aligned);
    }
}

/// <summary>
/// Imports the file once and keeps it open until disposed. Peak is the largest waveform peak.
/// </summary>
internal sealed class NormalizedAudioImporterCheck : IDisposable
{
    private readonly MelbeFen.Audio.SoundTouch.NormalizedAudioFile _file;

    public NormalizedAudioImporterCheck(string path)
    {
        _file = new MelbeFen.Audio.SoundTouch.NormalizedAudioImporter().Import(path);
        Peak = _file.WaveformPeaks.Max();
    }

    public TimeSpan Duration => _file.Duration;
    public double Peak { get; }
    public void Dispose() => _file.Dispose();
}

internal static class ProTestAudio
{
    /// <summary>
    /// Writes a 48 kHz, 16-bit stereo WAV into a new temporary folder, with the same sample on both
    /// channels. The name comes from the frequency, so two tones share a name only if their
    /// frequencies match.
    /// </summary>
    public static string WriteSine(double seconds, double frequency = 440, double amplitude = .5)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("melbefen-pro-audio-").FullName, $"sine-{frequency:0}.wav");
        using var writer = new WaveFileWriter(path, new WaveFormat(48_000, 16, 2));
        // The frame count is truncated, so 4 s gives 192 000 frames.
        var frames = (int)(seconds * 48_000);
        for (var frame = 0; frame < frames; frame++)
        {
            var sample = (float)(amplitude * Math.Sin(2 * Math.PI * frequency * frame / 48_000));
            writer.WriteSample(sample);
            writer.WriteSample(sample);
        }
        return path;
    }
}
