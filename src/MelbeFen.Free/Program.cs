/*
 * Starts the desktop app with support diagnostics around the whole run. Main hands Run to
 * RunWithDiagnosticsShutdown, which records any escaping exception as a failure and shuts
 * diagnostics down on every path. Run initializes diagnostics, routes Avalonia's own log into them
 * through AvaloniaDiagnosticLogSink, and then blocks in the classic desktop lifetime until the app
 * exits.
 */
using System;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Logging;
using Avalonia.Markup.Xaml.Styling;
using MelbeFen.Platform;

namespace MelbeFen.Free;

/// <summary>
/// Free desktop entry point.
/// </summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        return RunWithDiagnosticsShutdown(() => Run(args));
    }

    internal static int RunWithDiagnosticsShutdown(Func<int> run)
    {
        try
        {
            return run();
        }
        catch (Exception exception)
        {
            SupportDiagnostics.Failure(
                "application.unhandled-exception",
                "Main application execution terminated unexpectedly.",
                exception,
                new { TerminatesProcess = true });
            // Rethrows after recording, so the process still ends with the original exception; the
            // failure entry marks this with TerminatesProcess.
            throw;
        }
        finally
        {
            // Runs after a normal return and after a recorded failure alike.
            SupportDiagnostics.Shutdown();
        }
    }

    private static int Run(string[] args)
    {
        // Diagnostics are set up before the sink is installed, because the sink forwards every
        // Avalonia warning and error into them.
        SupportDiagnostics.Initialize("Free", ApplicationVersion());
        Avalonia.Logging.Logger.Sink = new AvaloniaDiagnosticLogSink();
        BuildDesktopApp().StartWithClassicDesktopLifetime(args);
        return 0;
    }

    public static AppBuilder BuildDesktopApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect();

    /// <summary>
    /// Product version is the user-facing prefix of the informational version only.
    /// </summary>
    private static string ApplicationVersion()
    {
        var product = typeof(Program).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return product?.Split('+', StringSplitOptions.None)[0]
            ?? typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "unknown";
    }
}

internal sealed class AvaloniaDiagnosticLogSink : ILogSink
{
    public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning;

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate)
        => Write(level, area, source, messageTemplate, []);

    public void Log(
        LogEventLevel level,
        string area,
        object? source,
        string messageTemplate,
        params object?[] propertyValues)
        => Write(level, area, source, messageTemplate, propertyValues);

    private static void Write(
        LogEventLevel level,
        string area,
        object? source,
        string messageTemplate,
        object?[] propertyValues)
    {
        var data = new
        {
            Area = area,
            SourceType = source?.GetType().FullName,
            MessageTemplate = messageTemplate,
            Properties = propertyValues.Select(value => value?.ToString()).ToArray()
        };
        // Error and Fatal become failures with no exception attached, and lower levels become
        // warnings. Both use a category such as avalonia.Binding, built from the area.
        if (level >= LogEventLevel.Error)
        {
            SupportDiagnostics.Failure(
                "avalonia." + area,
                messageTemplate,
                null,
                data);
        }
        else
        {
            SupportDiagnostics.Warning(
                "avalonia." + area,
                messageTemplate,
                data);
        }
    }
}
