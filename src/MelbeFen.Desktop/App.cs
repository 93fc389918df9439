/*
 * Decides which first window the Avalonia desktop application shows and funnels externally
 * requested audio files into the main window. Startup arguments, platform file-activation events
 * and, on Windows, requests from a WindowsOpenWithHost all pass through AdmitExternalRequest into
 * one FIFO queue. DeliverFileActivationsAsync drains that queue one request at a time on the UI
 * thread, waiting until no storage operation is open and no owned dialog is visible. Storage
 * operations raise a depth counter whose final release restarts delivery. Before the main window
 * appears, a failed native runtime check shows a repair window instead, and the licensed path
 * validates the license before starting a periodic validation timer.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using MelbeFen.Core;
using MelbeFen.Licensing;
using MelbeFen.Platform;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

public sealed class App : Application
{
    /// <summary>
    /// Manager for the licensed session. It is disposed and cleared when the startup license window
    /// is needed, recreated by StartLicensedSession and disposed on exit.
    /// </summary>
    private DesktopLicenseManager? _sessionLicenseManager;
    private DispatcherTimer? _licenseValidationTimer;
    /// <summary>
    /// Stopwatch timestamp of the last paid online renewal attempt. Zero means none yet, which lets
    /// the first due renewal past the one-hour throttle.
    /// </summary>
    private long _lastPaidRenewalAttempt;
    private IActivatableLifetime? _fileActivationLifetime;
    private MainWindow? _fileActivationWindow;
    /// <summary>
    /// Reentrancy guard so only one delivery loop drains the queue. Later calls return at once, and
    /// the running loop picks up their entries.
    /// </summary>
    private bool _deliveringFileActivation;
    /// <summary>
    /// Set once by StopFileActivations and never cleared. After that, admission answers "closing"
    /// and delivery ends.
    /// </summary>
    private bool _fileActivationsStopped;
    /// <summary>
    /// The request currently being opened, kept so a repeated Id or identical path list arriving
    /// meanwhile is not queued again.
    /// </summary>
    private OpenWithRequest? _activeFileActivation;
    private WindowsOpenWithHost? _windowsOwner;
    private OpenWithRequest? _startupRequest;
    /// <summary>
    /// Nesting count of open storage operations; delivery waits while it is above zero.
    /// </summary>
    private int _storageOperationDepth;
    /// <summary>
    /// Created when the depth goes from 0 to 1 and completed when it returns to 0.
    /// </summary>
    private TaskCompletionSource? _storageOperationsFinished;

    public App()
    {
    }

    [SupportedOSPlatform("windows")]
    internal App(WindowsOpenWithHost owner)
    {
        _windowsOwner = owner;
        _startupRequest = owner.InitialRequest;
        // The host's callback is marshalled onto the UI thread, where the queue lives, and the
        // admission status string is handed back to the host.
        owner.Start((request, token) => Dispatcher.UIThread.InvokeAsync(() => AdmitExternalRequest(request), DispatcherPriority.Normal, token).GetTask());
    }

    internal void InitializeExternalStartup(string[] arguments)
    {
        try
        {
            // A request already handed over by the Windows host takes precedence, so only without
            // one are the command-line arguments parsed. On a parse failure _startupRequest stays
            // null, and ShowMainWindow then opens the raw arguments instead.
            _startupRequest ??= OpenWithRequest.Create(arguments, null);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or ArgumentException)
        {
            return;
        }

        // Playlists are not queued here; ShowMainWindow opens them through OpenStartupPaths.
        if (_startupRequest!.Paths.Length == 0 || _startupRequest.IsPlaylist) return;
        // Remembered so a platform activation that repeats the cold-start files before the main
        // window exists is dropped in OnFileActivated.
        foreach (var path in _startupRequest.Paths) _coldAudioArguments.Add(path);
        AdmitExternalRequest(_startupRequest);
    }

    /// <summary>
    /// Returns "closing" once stopped, and "busy" when 32 requests are already queued or the
    /// request has too many paths. Otherwise it returns "queued", also for an Id that is already
    /// active or pending, so a retried request is acknowledged without being opened twice.
    /// </summary>
    internal string AdmitExternalRequest(OpenWithRequest request)
    {
        if (_fileActivationsStopped) return "closing";
        if (_pendingFileActivations.Count >= 32 || request.Paths.Length > OpenWithRequest.MaximumPaths) return "busy";
        if (_activeFileActivation?.Id == request.Id || _pendingFileActivations.Any(pending => pending.Id == request.Id)) return "queued";
        _pendingFileActivations.Enqueue(request);
        // Delivery returns immediately while no main window is set, leaving the request queued for
        // SetFileActivationMainWindow.
        Dispatcher.UIThread.Post(() => _ = DeliverFileActivationsAsync(), DispatcherPriority.Background);
        return "queued";
    }

    private void CompleteExternalRequest(Guid id)
    {
        // Completion is reported only to the Windows host; elsewhere requests have no external
        // owner to notify.
        if (OperatingSystem.IsWindows()) _windowsOwner?.Complete(id);
    }

    /// <summary>
    /// Yields null when the current application is not an App, which a using statement tolerates.
    /// </summary>
    internal static IDisposable? DeferExternalFilesForStorageOperation()
        => (Current as App)?.EnterStorageOperation();

    private IDisposable EnterStorageOperation()
    {
        // Only the outermost entry creates a fresh completion source, and nested entries share it:
        // depth 0→1 creates one, 1→2 does not.
        if (_storageOperationDepth++ == 0)
            _storageOperationsFinished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        return new StorageOperation(this);
    }

    internal async Task WaitForExternalMutationAsync(Window window, CancellationToken cancellationToken)
    {
        // Loops because a dialog may open after a storage operation ends, or a new operation may
        // start after a dialog closes. It returns only when both are clear at the same check.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_storageOperationDepth > 0)
            {
                // The loop then re-checks the depth, since a new operation may begin before this
                // continuation runs.
                await _storageOperationsFinished!.Task.WaitAsync(cancellationToken);
                continue;
            }
            // Only the first visible owned dialog is awaited; any others are caught on the next
            // pass.
            var dialog = window.OwnedWindows.FirstOrDefault(candidate => candidate.IsVisible && candidate.IsDialog);
            if (dialog is null) return;
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void OnClosed(object? sender, EventArgs args) => closed.TrySetResult();
            dialog.Closed += OnClosed;
            try
            {
                await closed.Task.WaitAsync(cancellationToken);
            }
            finally
            {
                // Removed in finally so a cancelled wait does not leave the dialog holding this
                // handler.
                dialog.Closed -= OnClosed;
            }
        }
    }

    internal void ListenForFileActivations(IActivatableLifetime? lifetime)
    {
        // Subscribes once; the first call wins, even if it passed null.
        if (_fileActivationLifetime is not null) return;
        _fileActivationLifetime = lifetime;
        if (lifetime is not null) lifetime.Activated += OnFileActivated;
    }

    private void OnFileActivated(object? sender, ActivatedEventArgs args)
    {
        if (_fileActivationsStopped || args is not FileActivatedEventArgs activation) return;
        // Taking one more file than the limit detects an oversized activation without enumerating
        // everything. Only local, supported audio paths are kept, and until the main window
        // exists, paths already given as cold-start arguments are dropped.
        var paths = activation.Files.Take(OpenWithRequest.MaximumPaths + 1).OfType<IStorageFile>().Select(LocalAudioPath).OfType<string>().Where(path => _fileActivationWindow is not null || !_coldAudioArguments.Contains(path)).ToArray();
        if (paths.Length == 0) return;
        // Example: with a limit of N, N+1 surviving paths reach this check and the whole
        // activation is rejected with a warning.
        if (paths.Length > OpenWithRequest.MaximumPaths || _pendingFileActivations.Count >= 32)
        {
            SupportDiagnostics.Warning("application.file-open-limit", "Too many pending audio files; retry after the application is ready.");
            return;
        }
        // Drops an activation whose path list matches the active or a queued request in the same
        // order, under the file-system comparer.
        if (_activeFileActivation?.Paths.SequenceEqual(paths, FileSystemPathComparer.Instance) == true
            || _pendingFileActivations.Any(pending => pending.Paths.SequenceEqual(paths, FileSystemPathComparer.Instance)))
            return;
        try
        {
            AdmitExternalRequest(OpenWithRequest.Create(paths, null));
        }
        catch (Exception error) when (error is IOException or InvalidDataException or ArgumentException)
        {
            SupportDiagnostics.Warning("application.file-open-limit", "Audio request is too large or invalid; retry with fewer files.");
        }
    }

    private static string? LocalAudioPath(IStorageFile file)
    {
        try
        {
            var path = file.TryGetLocalPath();
            // Full paths make these entries comparable with the normalised cold-start and startup
            // sets.
            return path is not null && MainWindow.IsSupportedAudio(path) ? Path.GetFullPath(path) : null;
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or IOException)
        {
            // A file without a local path, or whose path cannot be resolved, is skipped rather
            // than failing the whole activation.
            return null;
        }
    }

    internal void SetFileActivationMainWindow(MainWindow window, IEnumerable<string> startupPaths)
    {
        if (_fileActivationsStopped) return;
        _fileActivationWindow = window;
        // Normalised supported startup paths, which are removed from every queued batch below.
        var startup = startupPaths.Where(MainWindow.IsSupportedAudio).Select(Path.GetFullPath).ToHashSet(FileSystemPathComparer.Instance);
        // Each record is copied with its Paths filtered and its Id kept.
        var pending = _pendingFileActivations.Select(batch => batch with { Paths = batch.Paths.Where(path => !startup.Contains(Path.GetFullPath(path))).ToArray() }).ToArray();
        _pendingFileActivations.Clear();
        // A batch emptied by the filter is completed without being opened. With no startup paths,
        // every batch is kept as it is. Example: with startup {a}, batch [a] is completed and
        // batch [a,b] is requeued as [b].
        foreach (var batch in pending) if (batch.Paths.Length > 0 || startup.Count == 0) _pendingFileActivations.Enqueue(batch); else CompleteExternalRequest(batch.Id);
        // Closing the main window stops all further activations.
        window.Closed += (_, _) => StopFileActivations();
        _ = DeliverFileActivationsAsync();
    }

    private async Task DeliverFileActivationsAsync()
    {
        // Returns when another loop is running, no window is bound yet, or activations have
        // stopped.
        if (_deliveringFileActivation || _fileActivationWindow is not { } window || _fileActivationsStopped) return;
        _deliveringFileActivation = true;
        try
        {
            while (!_fileActivationsStopped && _pendingFileActivations.Count > 0)
            {
                // Before each request, waits out storage operations and open dialogs so opening
                // files does not interleave with them.
                await WaitForExternalMutationAsync(window, _fileActivationCancellation.Token);
                _activeFileActivation = _pendingFileActivations.Dequeue();
                try
                {
                    // A playlist request opens only its first path.
                    if (_activeFileActivation.IsPlaylist) await window.OpenExternalPlaylistAsync(_activeFileActivation.Paths[0], _fileActivationCancellation.Token);
                    else if (_activeFileActivation.Paths.Length > 0) await window.OpenExternalAudioFilesAsync(_activeFileActivation.Paths, _fileActivationCancellation.Token);
                    if (!_fileActivationsStopped)
                    {
                        // The window is restored and focused only if activations were not stopped
                        // during the open.
                        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                        window.Activate();
                    }
                }
                finally
                {
                    // Completion is reported even when the open fails or is cancelled, so the host
                    // stops waiting on this Id.
                    CompleteExternalRequest(_activeFileActivation.Id);
                    _activeFileActivation = null;
                }
            }
        }
        catch (OperationCanceledException) when (_fileActivationsStopped)
        {
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // An IO-type failure ends the loop; the remaining requests stay queued until a later
            // admission or storage release restarts delivery.
            SupportDiagnostics.Warning("application.file-open-failed", "Could not open requested audio files.");
        }
        finally
        {
            // Cleared so a later post can start a new loop.
            _deliveringFileActivation = false;
        }
    }

    internal void StopFileActivations()
    {
        if (_fileActivationsStopped) return;
        _fileActivationsStopped = true;
        // Cancels any in-progress wait or open in the delivery loop.
        _fileActivationCancellation.Cancel();
        _fileActivationCancellation.Dispose();
        if (OperatingSystem.IsWindows()) _windowsOwner?.StopAdmission();
        if (_fileActivationLifetime is not null) _fileActivationLifetime.Activated -= OnFileActivated;
        _fileActivationLifetime = null;
        _fileActivationWindow = null;
        // Each queued request is reported complete before the queue is emptied, so external
        // senders are released.
        foreach (var pending in _pendingFileActivations) CompleteExternalRequest(pending.Id);
        _pendingFileActivations.Clear();
    }

    private sealed class StorageOperation : IDisposable
    {
        private App? _app;

        public StorageOperation(App app) => _app = app;

        public void Dispose()
        {
            // The exchange makes Dispose idempotent: a second call finds null, so each handle
            // decrements the depth at most once.
            var owner = Interlocked.Exchange(ref _app, null);
            // Only the last release completes the shared source and restarts delivery.
            if (owner is null || --owner._storageOperationDepth != 0) return;
            owner._storageOperationsFinished?.TrySetResult();
            // Starts delivery if no loop is running; a running loop makes this call return at
            // once.
            Dispatcher.UIThread.Post(() => _ = owner.DeliverFileActivationsAsync(), DispatcherPriority.Background);
        }
    }

    private readonly Queue<OpenWithRequest> _pendingFileActivations = new();
    private readonly HashSet<string> _coldAudioArguments = new(FileSystemPathComparer.Instance);
    /// <summary>
    /// Shared by every wait and open in delivery, and cancelled once by StopFileActivations.
    /// </summary>
    private readonly CancellationTokenSource _fileActivationCancellation = new();
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnNativeAboutClick(object? sender, EventArgs args)
    {
        // The About dialog opens only over a visible main window that has no visible owned dialog.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner } || !owner.IsVisible
            || owner.OwnedWindows.Any(window => window.IsVisible && window.IsDialog)) return;
        ParityDialogs.ShowAbout(owner);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Arguments are admitted before subscribing to activations, so the cold-start set is
            // filled in time for duplicate filtering.
            InitializeExternalStartup(desktop.Args ?? Array.Empty<string>());
            ListenForFileActivations(this.TryGetFeature<IActivatableLifetime>());
            desktop.Exit += (_, _) => StopFileActivations();
            // A failed runtime check shows only the repair window and skips licensing and the main
            // window; closing it ends the application.
            if (CreateNativeRuntimeRepairWindowIfNeeded() is { } runtimeWindow)
            {
                desktop.MainWindow = runtimeWindow;
                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                runtimeWindow.Show();
                base.OnFrameworkInitializationCompleted();
                return;
            }
            // This file in the application directory sends startup down the licensed path, just as
            // CommercialPaid does.
            var commercialLicenseMaterialPresent = File.Exists(
                Path.Combine(AppContext.BaseDirectory, "licensing-commercial-production-unused.pem"));
            if (LicensingEndpointPolicy.CommercialPaid || commercialLicenseMaterialPresent)
            {
                // Explicit shutdown keeps the application alive while license checks and the
                // startup license window run with no main window.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                _ = InitializeLicensedDesktopAsync(desktop);
                base.OnFrameworkInitializationCompleted();
                return;
            }
            ShowMainWindow(desktop);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private async Task InitializeLicensedDesktopAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        _sessionLicenseManager = new DesktopLicenseManager();
        var status = _sessionLicenseManager.GetStatus();
        // Online validation runs only for an existing license that is due; otherwise the local
        // status stands.
        if (status.License is not null && _sessionLicenseManager.IsOnlineValidationDue())
        {
            if (LicensingEndpointPolicy.CommercialPaid)
            {
                // Recorded before the call, so the timer's one-hour throttle counts this attempt.
                _lastPaidRenewalAttempt = Stopwatch.GetTimestamp();
            }
            try
            {
                status = await _sessionLicenseManager.ValidateOnlineAsync().ConfigureAwait(true);
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or JsonException or NotSupportedException or InvalidDataException)
            {
                // Network or data failures fall back to the locally stored status.
                status = _sessionLicenseManager.GetStatus();
            }
        }
        // An invalid license, or an offline grace period ending soon, shows the startup license
        // window. Declining shuts down, while accepting starts a session with a new manager.
        if (!status.IsValid || NeedsOfflineGraceWarning(status))
        {
            _sessionLicenseManager.Dispose();
            _sessionLicenseManager = null;
            ParityDialogs.CreateStartupLicenseWindow(accepted =>
            {
                if (!accepted)
                {
                    desktop.Shutdown();
                    return;
                }

                StartLicensedSession(desktop);
            }).Show();
            return;
        }

        StartLicensedSession(desktop);
    }

    /// <summary>
    /// True for a valid beta or commercial license whose grace ends within 7 or 14 days
    /// respectively. Example: 10 days left warns a commercial license but not a beta one.
    /// </summary>
    private static bool NeedsOfflineGraceWarning(LicenseValidationResult status)
        => status.IsValid
            && status.License?.Channel is "beta" or "commercial"
            && status.OfflineGraceEnds is { } end
            && end <= DateTimeOffset.UtcNow.AddDays(status.License?.Channel == "commercial" ? 14 : 7);

    private void StartLicensedSession(IClassicDesktopStyleApplicationLifetime desktop)
    {
        _sessionLicenseManager ??= new DesktopLicenseManager();
        // Paid builds tick every minute to refresh the notice from local state; other builds tick
        // hourly and act only when validation is due.
        _licenseValidationTimer = new DispatcherTimer
        {
            Interval = LicensingEndpointPolicy.CommercialPaid ? TimeSpan.FromMinutes(1) : TimeSpan.FromHours(1)
        };
        // Flag captured by every tick to stop overlapping paid checks across awaits; it stays
        // false in unpaid builds.
        var paidCheckActive = false;
        _licenseValidationTimer.Tick += async (_, _) =>
        {
            var manager = _sessionLicenseManager;
            if (manager is null || paidCheckActive)
            {
                return;
            }
            paidCheckActive = LicensingEndpointPolicy.CommercialPaid;

            try
            {
                LicenseValidationResult status;
                if (paidCheckActive)
                {
                    (status, var renewalDue) = await Task.Run(() => (manager.GetStatusWithoutObservingTime(), manager.IsOnlineValidationDue()))
                        .ConfigureAwait(true);
                    if (desktop.MainWindow is MainWindow localWarningWindow)
                    {
                        localWarningWindow.RefreshAuthorizationNotice(status);
                    }
                    // Skips renewal unless it is due and an hour has passed since the last
                    // attempt. Example: after an attempt at minute 0, a tick at minute 30 returns
                    // and one at minute 61 retries.
                    if (!renewalDue
                        || (_lastPaidRenewalAttempt != 0
                            && Stopwatch.GetElapsedTime(_lastPaidRenewalAttempt) < TimeSpan.FromHours(1)))
                    {
                        return;
                    }
                    _lastPaidRenewalAttempt = Stopwatch.GetTimestamp();
                }
                else if (!manager.IsOnlineValidationDue())
                {
                    return;
                }

                // The paid path validates on the thread pool, and ConfigureAwait(true) resumes on
                // the UI thread for the window update.
                var result = paidCheckActive
                    ? await Task.Run(() => manager.ValidateOnlineAsync()).ConfigureAwait(true)
                    : await manager.ValidateOnlineAsync().ConfigureAwait(true);
                if (desktop.MainWindow is MainWindow authorizedWindow)
                {
                    authorizedWindow.RefreshAuthorizationNotice(result);
                }
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or JsonException or NotSupportedException or InvalidDataException)
            {
            }
            finally
            {
                // Reset on every exit path, including the early returns, so the next tick can run.
                paidCheckActive = false;
            }
        };
        _licenseValidationTimer.Start();
        desktop.Exit += (_, _) =>
        {
            _licenseValidationTimer?.Stop();
            _sessionLicenseManager?.Dispose();
        };

        ShowMainWindow(desktop);
    }

    private void ShowMainWindow(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Interrupted settings restores are recovered before the main window is constructed.
        var mainWindow = CreateMainOrRecoveryWindow(new DesktopPlatformPaths().ApplicationDataDirectory, () => new MainWindow());
        desktop.MainWindow = mainWindow;
        // A licensed session shows its status at once instead of waiting for the first tick.
        if (mainWindow is MainWindow liveMainWindow && _sessionLicenseManager is not null)
        {
            liveMainWindow.RefreshAuthorizationNotice(_sessionLicenseManager.GetStatus());
        }
        if (mainWindow is MainWindow startupWindow)
        {
            // Playlist requests and unparsed arguments are opened directly; a non-playlist request
            // was already queued by InitializeExternalStartup.
            if (_startupRequest?.IsPlaylist == true) startupWindow.OpenStartupPaths(_startupRequest.Paths);
            else if (_startupRequest is null) startupWindow.OpenStartupPaths(desktop.Args ?? Array.Empty<string>());
        }
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        mainWindow.Show();
        // A recovery window is not a MainWindow, so no delivery target is bound and admitted
        // requests stay queued.
        if (mainWindow is MainWindow fileActivationWindow)
        {
            // An empty startup set keeps the queued batches unchanged, including the cold-start
            // request queued earlier.
            SetFileActivationMainWindow(fileActivationWindow, Array.Empty<string>());
        }
    }

    internal static Window CreateMainOrRecoveryWindow(string applicationDataDirectory, Func<MainWindow> createMainWindow)
    {
        // When recovery fails with these exceptions, the main window is never created and a
        // recovery window replaces it; other exceptions propagate.
        try { new SettingsBackupService(applicationDataDirectory).RecoverInterruptedRestore(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            SupportDiagnostics.Failure("settings.restore-failed", "Startup settings recovery could not complete.", error);
            return CreateSettingsRecoveryWindow();
        }
        return createMainWindow();
    }

    /// <summary>
    /// Fixed-size notice window whose only action closes it; as the main window under
    /// OnMainWindowClose, closing it ends the application.
    /// </summary>
    internal static Window CreateSettingsRecoveryWindow()
    {
        var window = new Window
        {
            Title = "Settings recovery required",
            Width = 500,
            Height = 245,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        var close = new Button { Content = "Close", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        close.Click += (_, _) => window.Close();
        window.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 20,
            Children =
            {
                new TextBlock
                {
                    Text = "Settings could not be recovered safely. Close other MelbeFenoratory instances, check available disk space and application-data permissions, then restart. Keep the .settings-restore recovery folder. If this persists, contact support before changing recovery files.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                },
                close
            }
        };
        return window;
    }

    /// <summary>
    /// Returns null when the check passes; verify, when given, replaces the default runtime open.
    /// Only NativeRuntimeIntegrityException produces the repair window, and other exceptions
    /// propagate.
    /// </summary>
    internal static Window? CreateNativeRuntimeRepairWindowIfNeeded(Action? verify = null)
    {
        try
        {
            if (verify is null)
            {
                // Opened and disposed at once; only whether opening throws matters.
                using var _ = ApprovedFfmpegRuntime.Open();
            }
            else
            {
                verify();
            }
            return null;
        }
        catch (NativeRuntimeIntegrityException)
        {
            var window = new Window
            {
                Title = "Application files need repair",
                Width = 500,
                Height = 210,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            var close = new Button { Content = "Close", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
            close.Click += (_, _) => window.Close();
            window.Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 20,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Required audio components are missing or have changed. Restore the complete MelbeFenoratory Pro package from its trusted download, then restart. Contact support if the problem continues.",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    },
                    close
                }
            };
            return window;
        }
    }
}
