/*
 * Covers the free edition end to end. The window tests open a generated WAV in a headless main
 * window and drive it with clicks, pointer gestures, slider values and default shortcuts. The
 * update tests check for updates against a loopback HTTP server that serves whatever the test puts
 * in its file table. They build a release manifest, sometimes break one field, and record what the
 * coordinator offers or announces through callbacks that answer Later, or Update now in the
 * download test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using MelbeFen.Core;
using MelbeFen.Desktop;
using MelbeFen.Free;

namespace MelbeFen.Tests.Free;

public sealed class FreeWindowTests
{
    [AvaloniaFact]
    public async Task Window_opens_a_file_and_plays_seeks_loops_and_changes_speed_and_pitch()
    {
        // A 4 s file, so a click at mid-width should seek to about 2000 ms.
        var path = FreeTestAudio.WriteSine(seconds: 4);
        using var playback = new FreePlaybackService();
        // The second argument opens links; here every request is accepted and ignored.
        var window = new MainWindow(playback, _ => true);
        window.Show();
        await window.OpenTrackAsync(path);
        var waveform = Find<WaveformView>(window, _ => true);
        Assert.InRange(playback.LengthMilliseconds, 3950, 4050);
        Assert.NotEmpty(waveform.Peaks);

        // The play button is found by its tooltip, and the same button toggles between play and
        // pause.
        var playPause = Find<Button>(window, b => ToolTip.GetTip(b) is "Play");
        Click(playPause);
        Assert.True(playback.IsPlaying);
        // The position may not move at once, so the test polls up to 30 times at 100 ms intervals.
        for (var wait = 0; wait < 30 && playback.PositionMilliseconds == 0; wait++) await Task.Delay(100);
        Assert.True(playback.PositionMilliseconds > 0);
        Click(playPause);
        Assert.False(playback.IsPlaying);

        window.UpdateLayout();
        var middle = PointOn(waveform, window, 0.5);
        window.MouseDown(middle, MouseButton.Left);
        window.MouseUp(middle, MouseButton.Left);
        // A press and release at the same point seeks without selecting: 50% of 4 s is 2000 ms,
        // ±50.
        Assert.InRange(playback.PositionMilliseconds, 1950, 2050);

        // Dragging from 25% to 50% selects and enables the loop; playback past B returns to A.
        var a = PointOn(waveform, window, 0.25);
        window.MouseDown(a, MouseButton.Left);
        window.MouseMove(middle, RawInputModifiers.LeftMouseButton);
        window.MouseUp(middle, MouseButton.Left);
        // 25% and 50% of 4 s put A near 1000 ms and B near 2000 ms.
        Assert.True(waveform.LoopEnabled);
        Assert.InRange(waveform.LoopStartMilliseconds, 950, 1050);
        Assert.InRange(waveform.LoopEndMilliseconds, 1950, 2050);
        // The A label shows its time in the same mm:ss.fff form that TimeText builds.
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "A " + TimeText(waveform.LoopStartMilliseconds));
        Click(playPause);
        await Task.Delay(700);
        // After 700 ms of playing, the position must lie between A and B, with 300 ms of slack
        // past B.
        Assert.InRange(playback.PositionMilliseconds, waveform.LoopStartMilliseconds, waveform.LoopEndMilliseconds + 300);
        Click(playPause);

        // Speed 150% plays the file half as fast again as the clock; pitch snaps to whole semitones.
        var speed = Find<ParitySlider>(window, s => AutomationProperties.GetName(s) == "Speed");
        var pitch = Find<ParitySlider>(window, s => AutomationProperties.GetName(s) == "Pitch");
        speed.Value = 150;
        pitch.Value = 2.6;
        // 2.6 snaps to 3, which is shown as +3.
        Assert.Equal(3, pitch.Value);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "+3");
        Click(Find<Button>(window, b => b.Content is "Clear"));
        playback.PositionMilliseconds = 0;
        Click(playPause);
        var clock = Stopwatch.StartNew();
        var start = playback.PositionMilliseconds;
        await Task.Delay(1000);
        // The rate is file milliseconds per wall-clock millisecond. At 150% the ideal value is
        // 1.5, and the test accepts 1.25 to 1.9.
        var rate = (playback.PositionMilliseconds - start) / (double)clock.ElapsedMilliseconds;
        Click(playPause);
        Assert.InRange(rate, 1.25, 1.9);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Free_default_shortcuts_and_F1_help_act_on_the_window()
    {
        var path = FreeTestAudio.WriteSine(seconds: 2);
        using var playback = new FreePlaybackService();
        var links = new List<Uri>();
        var window = new MainWindow(playback, uri => { links.Add(uri); return true; });
        window.Show();
        // F1 passes the help page to the link callback as a local file URI, and the test reads the
        // file it points to.
        window.KeyPress(Key.F1, RawInputModifiers.None, PhysicalKey.F1, null);
        Assert.Contains("<h1>MelbeFenoratory Free Help</h1>", File.ReadAllText(Assert.Single(links).LocalPath));
        await window.OpenTrackAsync(path);
        var speed = Find<ParitySlider>(window, s => AutomationProperties.GetName(s) == "Speed");
        // The default free-edition gesture for SpeedUpLarge is pressed as a real key with its
        // modifiers and moves speed from 100 to 105.
        var gesture = KeyboardMapping.DefaultsFor(ProductEdition.Free).GesturesFor(KeyboardAction.SpeedUpLarge)[0];
        window.KeyPress(Enum.Parse<Key>(gesture.Key), Modifiers(gesture), PhysicalKey.None, null);
        Assert.Equal(105, speed.Value);
        var play = KeyboardMapping.DefaultsFor(ProductEdition.Free).GesturesFor(KeyboardAction.PlayPause)[0];
        window.KeyPress(Enum.Parse<Key>(play.Key), Modifiers(play), PhysicalKey.None, null);
        Assert.True(playback.IsPlaying);
        Click(Find<Button>(window, b => ToolTip.GetTip(b) is "Pause"));

        // A focused slider takes the arrow keys itself (one KeyboardStep) instead of the nudge shortcut; right-click resets it.
        var position = playback.PositionMilliseconds;
        speed.Focus();
        // With the slider focused, Right moves speed by one step to 106 and leaves the position
        // unchanged, so no seek shortcut fired.
        window.KeyPress(Key.Right, RawInputModifiers.None, PhysicalKey.None, null);
        Assert.Equal(106, speed.Value);
        Assert.Equal(position, playback.PositionMilliseconds);
        window.UpdateLayout();
        var center = PointOn(speed, window, 0.5);
        window.MouseDown(center, MouseButton.Right);
        window.MouseUp(center, MouseButton.Right);
        // A right-click on the slider resets speed to 100.
        Assert.Equal(100, speed.Value);
        window.Close();
    }

    /// <summary>
    /// Each gesture flag maps to its raw modifier, and unset flags add 0.
    /// </summary>
    private static RawInputModifiers Modifiers(KeyboardGesture gesture) =>
        (gesture.Control ? RawInputModifiers.Control : 0) | (gesture.Shift ? RawInputModifiers.Shift : 0) | (gesture.Alt ? RawInputModifiers.Alt : 0);

    /// <summary>
    /// First throws when no descendant matches, so a missing control fails the test at the lookup.
    /// </summary>
    private static T Find<T>(Window window, Func<T, bool> match) where T : Visual =>
        window.GetVisualDescendants().OfType<T>().First(match);

    /// <summary>
    /// Raises Click directly, without pointer input or hit-testing.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The point at the given fraction of the control's width, halfway down, in window coordinates.
    /// </summary>
    private static Point PointOn(Control control, Window window, double fraction) =>
        control.TranslatePoint(new Point(control.Bounds.Width * fraction, control.Bounds.Height / 2), window)!.Value;

    private static string TimeText(long milliseconds) => TimeSpan.FromMilliseconds(milliseconds).ToString("mm\\:ss\\.fff");
}

public sealed class FreeUpdateTests : IDisposable
{
    /// <summary>
    /// Each test instance runs its own server on a fresh port, and Dispose stops it.
    /// </summary>
    private readonly ReleaseServer _server = new();

    public void Dispose() => _server.Dispose();

    [Theory]
    [InlineData("999.0.0", 0, true)]
    [InlineData("0.0.1", 5, false)]
    [InlineData("current", 1, true)]
    [InlineData("current", 0, false)]
    public async Task Check_offers_only_a_later_release(string version, int revision, bool offered)
    {
        // "current" becomes the running version without any suffix after '-'. Revision 1 is then a
        // later release of the same version, and revision 0 is the same release.
        if (version == "current") version = UpdateService.CurrentVersion().Split('-')[0];
        _server.Files[FreeUpdateChecks.ManifestPath] = Encoding.UTF8.GetBytes(Manifest(version, revision));
        var (offers, notices) = await CheckAsync();
        // Only a later release is offered. Otherwise a manual check reports that the running
        // version is up to date.
        Assert.Equal(offered ? [version] : [], offers);
        Assert.Equal(offered ? [] : ["MelbeFenoratory Free " + UpdateService.CurrentVersion() + " is up to date."], notices);
    }

    [Theory]
    [InlineData("\"product\": \"MelbeFenoratory Free\"", "\"product\": \"MelbeFenoratory Pro\"")]
    [InlineData("\"version\": \"999.0.0\"", "\"version\": \"999.0\"")]
    [InlineData("\"releaseRevision\": 0", "\"releaseRevision\": \"0\"")]
    [InlineData("\"notesUrl\": \"releases/free-channel/notes.txt\"", "\"notesUrl\": \"https://elsewhere.example/notes.txt\"")]
    [InlineData("\"title\": \"Update\"", "\"title\": \"Update\", \"installer\": \"x\"")]
    [InlineData("\"releaseDate\": \"2026-12-01\",", "")]
    public async Task Manifest_that_fails_its_checks_is_refused(string field, string replacement)
    {
        // Each case breaks one check: another product, a two-part version, a revision given as a
        // string, notes on another host, an unexpected installer field, or a missing release date.
        _server.Files[FreeUpdateChecks.ManifestPath] = Encoding.UTF8.GetBytes(Manifest("999.0.0", 0).Replace(field, replacement));
        var (offers, notices) = await CheckAsync();
        Assert.Empty(offers);
        Assert.StartsWith("Could not check for updates.", Assert.Single(notices));
        // An automatic check refuses the same manifest without any notice.
        var (_, quiet) = await CheckAsync(manual: false);
        Assert.Empty(quiet);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Update_now_opens_the_download_only_when_its_hash_matches(bool matching)
    {
        var installer = Encoding.UTF8.GetBytes("installer " + Guid.NewGuid());
        // When matching is false, the manifest carries the hash of a single byte, which the
        // installer bytes don't match.
        var hash = Convert.ToHexString(SHA256.HashData(matching ? installer : [1])).ToLowerInvariant();
        _server.Files[FreeUpdateChecks.ManifestPath] = Encoding.UTF8.GetBytes(Manifest("999.0.0", 0));
        // The download request gives the installer path, its expected hash and a unique file name.
        _server.Files["releases/free-channel/request.json"] = Encoding.UTF8.GetBytes(
            $$"""{"downloadUrl": "releases/free-channel/setup.bin", "sha256": "{{hash}}", "fileName": "MelbeFen-Free-test-{{Guid.NewGuid():N}}.bin"}""");
        _server.Files["releases/free-channel/setup.bin"] = installer;
        Uri? opened = null;
        var (stopped, closed) = (false, false);
        using var service = new UpdateService(_server.Address);
        var notices = new List<string>();
        await new FreeUpdateCoordinator(service, new FreeUpdateChecks(), uri => { opened = uri; return true; }).CheckAsync(
            true, _ => Task.FromResult(FreeUpdateChoice.UpdateNow), m => { notices.Add(m); return Task.FromResult(FreeUpdateChoice.Later); },
            () => stopped = true, () => closed = true, CancellationToken.None);
        // Both flag callbacks run only when the download's hash matches; otherwise a single notice
        // reports the failed download.
        Assert.Equal(matching, closed);
        Assert.Equal(matching, stopped);
        if (matching)
            Assert.Equal(installer, File.ReadAllBytes(opened!.LocalPath));
        else
            Assert.StartsWith("The update could not be downloaded.", Assert.Single(notices));
    }

    /// <summary>
    /// Runs one check and records offered versions and notices; both callbacks answer Later.
    /// </summary>
    private async Task<(List<string> Offers, List<string> Notices)> CheckAsync(bool manual = true)
    {
        var (offers, notices) = (new List<string>(), new List<string>());
        using var service = new UpdateService(_server.Address);
        await new FreeUpdateCoordinator(service, new FreeUpdateChecks()).CheckAsync(
            manual,
            manifest => { offers.Add(manifest.Version); return Task.FromResult(FreeUpdateChoice.Later); },
            message => { notices.Add(message); return Task.FromResult(FreeUpdateChoice.Later); },
            () => { }, () => { }, CancellationToken.None);
        return (offers, notices);
    }

    /// <summary>
    /// A double-dollar raw string, so {{...}} marks the interpolated values while single braces
    /// stay literal JSON.
    /// </summary>
    private static string Manifest(string version, int revision) => $$"""
        {
          "product": "MelbeFenoratory Free",
          "channel": "stable",
          "version": "{{version}}",
          "releaseDate": "2026-12-01",
          "title": "Update",
          "notesUrl": "releases/free-channel/notes.txt",
          "downloadRequestUrl": "releases/free-channel/request.json",
          "releaseRevision": {{revision}}
        }
        """;

    /// <summary>Serves <see cref="Files"/> on 127.0.0.1 as the update server would.</summary>
    private sealed class ReleaseServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Keys are paths without the leading slash, matching the lookup in ServeAsync.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new();
        public Uri Address { get; }

        public ReleaseServer()
        {
            // Port 0 lets the OS pick a free port. The probe is stopped and the port is reused for
            // the HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = new Uri($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add(Address.ToString());
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContextAsync throw, and the loop returns only when
                // the listener is no longer listening.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) when (!_listener.IsListening) { return; }
                // An unknown path gets a 404 with an empty body.
                var found = Files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body);
                context.Response.StatusCode = found ? 200 : 404;
                if (found) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Closing the listener ends the serve loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}

internal static class FreeTestAudio
{
    /// <summary>Writes a 440 Hz stereo 16-bit 44.1 kHz sine as a WAV file and returns its path.</summary>
    public static string WriteSine(int seconds)
    {
        const int rate = 44_100;
        var path = Path.Combine(Path.GetTempPath(), $"melbefen-free-{Guid.NewGuid():N}.wav");
        using var writer = new BinaryWriter(File.Create(path));
        var frames = rate * seconds;
        // The RIFF size counts the 36 header bytes after it plus the data, and each 16-bit stereo
        // frame takes 4 bytes.
        writer.Write("RIFF"u8); writer.Write(36 + frames * 4); writer.Write("WAVEfmt "u8);
        // The fmt chunk holds 16 bytes: format 1 (PCM), 2 channels, the sample rate, a byte rate
        // of rate×4, a block align of 4, and 16 bits per sample.
        writer.Write(16); writer.Write((short)1); writer.Write((short)2); writer.Write(rate); writer.Write(rate * 4); writer.Write((short)4); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(frames * 4);
        for (var i = 0; i < frames; i++)
        {
            // An amplitude of 16000 is just under half of full 16-bit scale, and left and right
            // carry the same value.
            var sample = (short)(Math.Sin(2 * Math.PI * 440 * i / rate) * 16_000);
            writer.Write(sample); writer.Write(sample);
        }
        return path;
    }
}
