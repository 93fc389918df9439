/*
 * Checks how Enter is routed by key name and focus, that the update server address comes from an
 * environment variable only when it is an http address, and that the waveform zooms and scrolls in
 * a headless window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using MelbeFen.Desktop;

namespace MelbeFen.Tests.Controls;

public sealed class ControlsTests
{
    [Theory]
    [InlineData("Return", true, EnterKeyRoute.OpenSelectedTrack)]
    [InlineData("Enter", false, EnterKeyRoute.Shortcut)]
    [InlineData("Space", true, EnterKeyRoute.NotEnter)]
    public void Enter_opens_the_selected_track_only_from_the_playlist(string key, bool playlistFocused, EnterKeyRoute route)
    {
        // "Return" and "Enter" both count as Enter after normalization. Enter opens the selected
        // track only when the playlist has focus, and other keys are not Enter at all.
        Assert.Equal(route, KeyboardInputRouting.RouteEnter(KeyboardInputRouting.NormalizeKey(key), playlistFocused));
        Assert.Equal("PageUp", KeyboardInputRouting.NormalizeKey("Prior"));
    }

    [Theory]
    [InlineData(null, "https://downloads.example/")]
    [InlineData("http://127.0.0.1:8765", "http://127.0.0.1:8765/")]
    [InlineData("ftp://127.0.0.1/", "https://downloads.example/")]
    public void Update_server_comes_from_the_setting_when_it_is_an_http_address(string? setting, string expected)
    {
        // The variable is process-wide, so the old value is saved here and restored in finally.
        var previous = Environment.GetEnvironmentVariable(UpdateService.BaseUrlVariable);
        Environment.SetEnvironmentVariable(UpdateService.BaseUrlVariable, setting);
        // An unset or non-http value falls back to the built-in default. An http value is used
        // with a trailing slash added.
        try { Assert.Equal(new Uri(expected), UpdateService.ServerAddress()); }
        finally { Environment.SetEnvironmentVariable(UpdateService.BaseUrlVariable, previous); }
    }

    [AvaloniaFact]
    public void Waveform_zooms_around_the_pointer_and_follows_the_playhead()
    {
        var waveform = new WaveformView { DurationMilliseconds = 10_000, Peaks = [0.5f, 1f] };
        var window = new Window { Width = 400, Height = 100, Content = waveform };
        window.Show();
        var changes = 0;
        waveform.ViewChanged += (_, _) => changes++;
        var pointer = new Point(300, 50);
        var before = waveform.TimeAt(pointer.X);
        window.MouseWheel(pointer, new Vector(0, 1), RawInputModifiers.Control);
        // One Ctrl+wheel notch zooms by 1.25. The time under the pointer may move by at most 30
        // ms, so the zoom is anchored at the pointer.
        Assert.Equal(1.25, waveform.HorizontalZoom);
        Assert.InRange(waveform.TimeAt(pointer.X) - before, -30, 30);
        waveform.EnsureVisible(9_900);
        Assert.InRange(9_900 - waveform.ViewStartMilliseconds, 0, 8_000);
        // Two view changes in all: one from the zoom and one from EnsureVisible bringing 9.9 s
        // into view.
        Assert.Equal(2, changes);
        window.Close();
    }
}
