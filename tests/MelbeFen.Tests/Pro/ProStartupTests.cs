/*
 * Starts the Pro App without a licence the way a classic desktop lifetime starts it, but against a
 * recording lifetime. The test checks that only a licence gate window opens, that no main window
 * is set and that shutdown is explicit. Closing the gate must call Shutdown exactly once.
 * StartupLifetime is a DispatchProxy implementing IClassicDesktopStyleApplicationLifetime: Invoke
 * answers each interface member by name from the recorded state.
 */
extern alias Pro;

using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace MelbeFen.Tests.Pro;

public sealed class ProStartupTests
{
    [AvaloniaFact]
    public void Without_a_licence_the_program_opens_the_licence_gate_and_closing_it_ends_the_program()
    {
        // Pro's own App, started as StartWithClassicDesktopLifetime starts it: Initialize, then OnFrameworkInitializationCompleted.
        var (lifetime, desktop) = StartupLifetime.Create();
        // Every window that opens is recorded in Opened. Disposing the handler at the end of the
        // test removes it, so other tests are not recorded.
        using var opened = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) => desktop.Opened.Add((Window)sender!));
        var app = new Pro::MelbeFen.Desktop.App { ApplicationLifetime = lifetime };
        app.Initialize();
        app.OnFrameworkInitializationCompleted();

        // Exactly one window opens, and it is the gate rather than a main window.
        var gate = Assert.Single(desktop.Opened);
        Assert.Null(desktop.MainWindow);
        Assert.Equal(ShutdownMode.OnExplicitShutdown, desktop.ShutdownMode);
        Assert.Contains(gate.GetVisualDescendants().OfType<TextBlock>(),
            text => text.Text?.StartsWith("Not active\nActivation is not available in this build") == true);
        Assert.DoesNotContain(gate.GetVisualDescendants().OfType<TextBlock>(), text => text.Text?.Contains("Repair secure storage") == true);

        var close = gate.GetVisualDescendants().OfType<Button>().Single(button => button.Content as string == "Close");
        close.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Close hides the gate and shuts down once. MainWindow is never set.
        Assert.False(gate.IsVisible);
        Assert.Equal(1, desktop.Shutdowns);
        Assert.Null(desktop.MainWindow);
    }

    // Avalonia's own ClassicDesktopStyleApplicationLifetime ends the UI dispatcher on Shutdown (that would end the headless
    // session of every other test) and its interface cannot be implemented in C#, so the lifetime is a DispatchProxy that records Shutdown.
    public class StartupLifetime : DispatchProxy
    {
        public List<Window> Opened { get; } = [];
        public int Shutdowns { get; private set; }
        public ShutdownMode ShutdownMode { get; private set; }
        public Window? MainWindow { get; private set; }
        private EventHandler<ControlledApplicationLifetimeExitEventArgs>? _exit;

        /// <summary>
        /// DispatchProxy.Create makes a type that derives from StartupLifetime and implements the
        /// interface. Casting through object gives the same instance as its recorded state.
        /// </summary>
        public static (IClassicDesktopStyleApplicationLifetime Lifetime, StartupLifetime State) Create()
        {
            var lifetime = Create<IClassicDesktopStyleApplicationLifetime, StartupLifetime>();
            return (lifetime, (StartupLifetime)(object)lifetime);
        }

        /// <summary>
        /// Interface members arrive as accessor names such as get_, set_, add_ and remove_. Any
        /// name not listed returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            switch (method!.Name)
            {
                case "get_Args": return Array.Empty<string>();
                case "get_ShutdownMode": return ShutdownMode;
                case "set_ShutdownMode": ShutdownMode = (ShutdownMode)args![0]!; return null;
                case "get_MainWindow": return MainWindow;
                case "set_MainWindow": MainWindow = (Window?)args![0]; return null;
                case "get_Windows": return Opened;
                case "add_Exit": _exit += (EventHandler<ControlledApplicationLifetimeExitEventArgs>)args![0]!; return null;
                case "remove_Exit": _exit -= (EventHandler<ControlledApplicationLifetimeExitEventArgs>)args![0]!; return null;
                // Both calls count a shutdown and raise Exit with the exit code from the first
                // argument. TryShutdown is answered with true.
                case "Shutdown" or "TryShutdown":
                    Shutdowns++;
                    _exit?.Invoke(this, new ControlledApplicationLifetimeExitEventArgs((int)args![0]!));
                    return method.ReturnType == typeof(bool) ? true : null;
                default: return null;
            }
        }
    }
}
