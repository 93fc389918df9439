/*
 * Process entry point with several modes. A lone "--verify-native-runtime" argument checks the
 * packaged FFmpeg runtime. Otherwise, everything else runs inside a wrapper that logs unhandled
 * exceptions and always shuts diagnostics down. Inside, the first argument can route to the Mac
 * capture helper or the stem worker; with neither, the Avalonia desktop app starts. On Windows, an
 * open-with host is entered first and disposed after the app exits.
 */
using System.Reflection;
using Avalonia;
using MelbeFen.Core;
using MelbeFen.Platform;
using MelbeFen.Platform.Mac;
using MelbeFen.StemSeparation.Spike;
using System.Text.Json;

namespace MelbeFen.Desktop;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Verification bypasses the diagnostics wrapper, so its exceptions are not logged there.
        if (args.Length == 1 && args[0] == "--verify-native-runtime")
            return VerifyNativeRuntime();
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
                new { fatal = true });
            // The exception is logged as fatal and rethrown; the finally block still shuts
            // diagnostics down.
            throw;
        }
        finally
        {
            SupportDiagnostics.Shutdown();
        }
    }

    private static int Run(string[] args)
    {
        if (args.Length > 0 && string.Equals(args[0], "--mac-capture-helper", StringComparison.Ordinal))
            return MelbeFen.Platform.Mac.MacCaptureHelper.RunAsync(args[1..]).GetAwaiter().GetResult();
        if (args.Length > 0 && string.Equals(args[0], "--stem-worker", StringComparison.Ordinal))
        {
            int exitCode = StemWorkerProgram.RunAsync(args[1..]).GetAwaiter().GetResult();
            // Output is flushed first because the immediate exit below does not run managed
            // teardown.
            Console.Out.Flush();
            Console.Error.Flush();
            if (StemWorkerExit.RequiresImmediateExit(OperatingSystem.IsMacOS(), isStemWorker: true))
            {
                // Diagnostics are shut down here because _exit ends the process before the
                // wrapper's finally block can run.
                SupportDiagnostics.Shutdown();
                StemWorkerExit.ImmediateExit(exitCode);
            }
            return exitCode;
        }
        WindowsOpenWithHost? owner = null;
        if (OperatingSystem.IsWindows())
        {
            owner = WindowsOpenWithHost.Enter(
                DesktopPlatformPaths.GetApplicationDataDirectory(),
                args,
                WindowsStartupFailure.Show,
                out int handledExitCode);
            // A null host means Enter has already dealt with startup, so its exit code is returned
            // without building the UI.
            if (owner is null)
                return handledExitCode;
        }
        try
        {
            SupportDiagnostics.Initialize("Pro", ApplicationVersion());
            Avalonia.Logging.Logger.Sink = new AvaloniaDiagnosticLogSink();
            BuildDesktopApp(owner).StartWithClassicDesktopLifetime(args);
            return 0;
        }
        finally { owner?.Dispose(); }
    }

    private static int VerifyNativeRuntime()
    {
        // Verification requires development overrides to be off: exit 2 if they are on, 1 on an
        // integrity failure, and 0 after printing the lease's manifest hash and file list as JSON.
        if (ApprovedFfmpegRuntime.DevelopmentOverridesEnabled)
        {
            Console.Error.WriteLine("Packaged runtime verification requires commercial audio composition.");
            return 2;
        }
        try
        {
            using ApprovedFfmpegLease lease = ApprovedFfmpegRuntime.Open();
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                ApprovedFfmpegRuntime.DevelopmentOverridesEnabled,
                lease.ManifestSha256,
                lease.Files
            }));
            return 0;
        }
        catch (NativeRuntimeIntegrityException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    public static AppBuilder BuildDesktopApp()
        => BuildDesktopApp(owner: null);

    /// <summary>
    /// The host-aware App constructor is used only on Windows with a host present.
    /// </summary>
    private static AppBuilder BuildDesktopApp(WindowsOpenWithHost? owner) => AppBuilder.Configure(
        () => OperatingSystem.IsWindows() && owner is not null
            ? new App(owner)
            : new App()).UsePlatformDetect();

    /// <summary>
    /// The informational version with build metadata stripped is preferred ("1.4.0+abc" becomes
    /// "1.4.0"). Failing that, the first three assembly version parts are used, then "unknown".
    /// </summary>
    internal static string ApplicationVersion()
        => typeof(Program).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0]
        ?? typeof(Program).Assembly.GetName().Version?.ToString(3)
        ?? "unknown";
}

/// <summary>
/// Forwards Avalonia log events at Warning and above to support diagnostics, prefixing the area
/// with "avalonia.".
/// </summary>
internal sealed class AvaloniaDiagnosticLogSink : Avalonia.Logging.ILogSink
{
    public bool IsEnabled(Avalonia.Logging.LogEventLevel level, string area)
        => level >= Avalonia.Logging.LogEventLevel.Warning;

    public void Log(Avalonia.Logging.LogEventLevel level, string area, object? source, string messageTemplate)
        => Write(level, area, source, messageTemplate, Array.Empty<object?>());

    public void Log(
        Avalonia.Logging.LogEventLevel level,
        string area,
        object? source,
        string messageTemplate,
        params object?[] propertyValues)
        => Write(level, area, source, messageTemplate, propertyValues);

    private static void Write(
        Avalonia.Logging.LogEventLevel level,
        string area,
        object? source,
        string messageTemplate,
        object?[] propertyValues)
    {
        // Error and above become failures, the rest warnings. The template is sent unformatted;
        // source and property values are not recorded.
        if (level >= Avalonia.Logging.LogEventLevel.Error)
            SupportDiagnostics.Failure("avalonia." + area, messageTemplate);
        else
            SupportDiagnostics.Warning("avalonia." + area, messageTemplate);
    }
}

internal static class StemWorkerExit
{
    /// <summary>
    /// Binds the C library _exit, which ends the process without running managed finally blocks or
    /// finalizers.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libSystem.B.dylib", EntryPoint = "_exit")]
    private static extern void PosixExit(int status);

    internal static bool RequiresImmediateExit(bool isMacOS, bool isStemWorker)
        => isMacOS && isStemWorker;

    internal static void ImmediateExit(int exitCode)
    {
        PosixExit(exitCode);
        // Reached only if the native call returns, so the method never returns normally.
        throw new InvalidOperationException("POSIX _exit returned unexpectedly.");
    }
}
