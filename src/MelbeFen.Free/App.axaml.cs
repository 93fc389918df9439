/*
 * Starts the desktop app with a splash window and, when the splash asks to continue, replaces it
 * with the main window. While the splash is up, shutdown is explicit. After the swap, closing the
 * main window ends the app. If building the main window throws, the failure is logged and an error
 * window becomes the main window instead.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using MelbeFen.Platform;

namespace MelbeFen.Free;

public sealed class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Explicit shutdown keeps the app alive when the splash closes during the swap to the
            // main window.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var splash = new SplashWindow();
            desktop.MainWindow = splash;
            splash.ContinueRequested += (_, _) => ShowMainWindow(desktop, splash);
            splash.Closed += (_, _) =>
            {
                // Only a splash closed without a swap ends the app, because after ShowMainWindow
                // the main window is no longer the splash.
                if (desktop.MainWindow == splash)
                    desktop.Shutdown();
            };
            splash.Show();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private static void ShowMainWindow(IClassicDesktopStyleApplicationLifetime desktop, Window splash)
    {
        try
        {
            var window = new MainWindow();
            desktop.MainWindow = window;
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
            // The splash closes only after MainWindow is reassigned, so its Closed handler sees
            // another window and does not shut down.
            splash.Close();
        }
        catch (Exception ex)
        {
            SupportDiagnostics.Failure("free.startup-failed", "CytaZa Free could not start.", ex);
            desktop.MainWindow = new Window
            {
                Title = "CytaZa Free startup error",
                Width = 620,
                Height = 240,
                Content = new TextBlock
                {
                    Margin = new Avalonia.Thickness(24),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Text = "CytaZa Free could not start.\n\n" + ex.Message +
                           "\n\nKeep the complete published folder, including the bundled FFmpeg runtime, together."
                }
            };
            // Closing the error window ends the app.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            desktop.MainWindow.Show();
            splash.Close();
        }
    }
}
