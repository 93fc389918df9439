using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(MelbeFen.Tests.TestApp))]

namespace MelbeFen.Tests;

/// <summary>
/// The one Avalonia application for window tests in this assembly (<c>[AvaloniaFact]</c>):
/// headless platform with the Fluent theme, so any window of Pro or Free can be created and driven.
/// </summary>
public sealed class TestApp : Application
{
    /// <summary>
    /// Without a theme, controls get no templates.
    /// </summary>
    public override void Initialize() => Styles.Add(new FluentTheme());

    /// <summary>
    /// The assembly attribute finds this method by name; headless drawing uses no real renderer, so
    /// no pixels are produced.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
}
