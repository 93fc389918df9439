/*
 * Builds the licence and activation dialog, either as the startup gate shown before the main
 * window or as an ordinary modal opened from an owner window. One LicenseDialogState object holds
 * the manager, the window and every control, and its handlers are attached to the buttons.
 * Asynchronous operations go through ValidateInteractiveAsync or DeactivateOnlineAsync. These
 * apply the returned result to the dialog and turn licensing failures into status text instead of
 * letting them escape the click handler.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeFen.Licensing;

namespace MelbeFen.Desktop;

internal static partial class ParityDialogs
{
    /// <summary>
    /// Each call builds a fresh manager through the factory and opens the non-gate variant modally
    /// over owner, with no completion callback.
    /// </summary>
    public static void ShowLicense(Window owner, Func<DesktopLicenseManager> createManager)
        => CreateLicenseWindow(createManager(), startupGate: false, completed: null).ShowDialog(owner);

    /// <summary>The licence gate before the main window; closing it without a usable licence reports <c>false</c>.</summary>
    public static Window CreateStartupLicenseWindow(Action<bool> completed)
    {
        // The gate has no owner window yet, so it is centred on the screen instead of over a
        // parent.
        var window = CreateLicenseWindow(new DesktopLicenseManager(), startupGate: true, completed);
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return window;
    }

    private static Window CreateLicenseWindow(DesktopLicenseManager manager, bool startupGate, Action<bool>? completed)
    {
        // The state object is the single holder of the dialog's controls, so every handler reads
        // and writes the same instances that are placed in the layout below.
        var state = new LicenseDialogState
        {
            manager = manager,
            startupGate = startupGate,
            completed = completed,
            window = DarkWindow(startupGate ? "CytaZa Pro activation" : "License and activation", 660, 520, 560, 420),
            status = new TextBlock { TextWrapping = TextWrapping.Wrap },
            code = new TextBox { Watermark = "Activation code", MinWidth = 300, Margin = new(0, 10, 8, 0) },
            activate = LightButton("Activate", null),
            validate = LightButton("Validate online", null),
            deactivate = LightButton("Deactivate online", null),
            retryOriginal = LightButton("Retry original operation", null),
            exportOffline = LightButton("Use another device", null),
            exportDeactivation = LightButton("Deactivate offline", null),
            importOffline = LightButton("Import offline response", null),
            retryKeychain = LightButton("Retry Keychain Access", null),
            close = LightButton("Close", null),
        };
        // The Keychain retry button starts hidden.
        state.retryKeychain.IsVisible = false;
        state.activate.Click += state.HandleActivate;
        state.validate.Click += state.HandleValidate;
        state.deactivate.Click += state.HandleDeactivateOnline;
        state.retryOriginal.Click += state.HandleRetryOriginal;
        state.exportOffline.Click += state.HandleRenew;
        state.exportDeactivation.Click += state.HandleDeactivate;
        state.importOffline.Click += state.HandleImportOffline;
        state.retryKeychain.Click += state.HandleRetryKeychain;
        // The same Close button ends the startup gate through HandleContinue, so the gate can
        // report its outcome; elsewhere it just closes the dialog.
        state.close.Click += (_, _) =>
        {
            if (startupGate) state.HandleContinue();
            else state.HandleClose();
        };
        state.window.Closing += state.HandleWindowClosing;
        state.window.Closed += state.HandleWindowClosed;
        // Gives every button the same spacing, including the hidden Keychain button, so it lines
        // up if it is shown.
        foreach (var button in new[] { state.activate, state.validate, state.deactivate, state.retryOriginal, state.exportOffline, state.exportDeactivation, state.importOffline, state.retryKeychain, state.close })
        {
            button.Margin = new(0, 10, 8, 0);
        }

        state.window.Content = new Grid { Margin = new(24), RowDefinitions = new("Auto,Auto,*,Auto,Auto"), Children =
        {
            new TextBlock { Text = startupGate
                    ? "CytaZa Pro needs an active authorization on this installation before it starts."
                    : "Authorization of this installation", FontSize = 18, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap },
            At(new StackPanel { Orientation = Orientation.Horizontal, Children = { state.code, state.activate } }, 0, 1),
            At(new ScrollViewer { Margin = new(0, 16, 0, 0), Content = state.status }, 0, 2),
            At(new WrapPanel { Orientation = Orientation.Horizontal, Children = { state.validate, state.deactivate, state.retryOriginal, state.retryKeychain } }, 0, 3),
            At(new WrapPanel { Orientation = Orientation.Horizontal, Children = { state.exportOffline, state.exportDeactivation, state.importOffline, state.close } }, 0, 4),
        } };
        // Fills the status from the stored licence state before the window is returned, so the
        // dialog opens already showing the current authorization.
        state.ApplyResult(manager.GetStatus());
        return state.window;
    }

    private sealed partial class LicenseDialogState
    {
        /// <summary>
        /// ConfigureAwait(true) resumes on the UI context, which is required because the code after
        /// the await writes to the status TextBlock.
        /// </summary>
        internal async Task ValidateInteractiveAsync(Func<Task<LicenseValidationResult>> operation, bool requireOnlineValidation = false)
        {
            try
            {
                var result = await operation().ConfigureAwait(true);
                ApplyResult(result);
                // This text is appended after ApplyResult, so the offline-only warning follows the
                // status the result produced instead of replacing it.
                if (requireOnlineValidation && !result.OnlineValidationSucceeded)
                {
                    status.Text += "\nOnline validation did not complete. The authorization shown is what this installation holds offline.";
                }
            }
            catch (Exception exception) when (IsLicensingFailure(exception))
            {
                // Only exceptions accepted by IsLicensingFailure become status text; any other
                // exception propagates to the caller.
                status.Text = "The licensing service could not complete the request. Existing authorization is unchanged; an interrupted request is kept and can be retried.\n" + exception.Message;
            }
        }

        internal async Task DeactivateOnlineAsync()
        {
            try
            {
                ApplyResult(await manager.DeactivateOnlineAsync().ConfigureAwait(true));
                // In a commercial paid build, a licence still present after the online call counts
                // as a failed deactivation. In other builds the flag is always cleared.
                paidDeactivationFailed = LicensingEndpointPolicy.CommercialPaid && manager.GetStatus().License is not null;
            }
            catch (Exception exception) when (IsLicensingFailure(exception))
            {
                // A failed call marks the deactivation as failed only in commercial paid builds.
                paidDeactivationFailed = LicensingEndpointPolicy.CommercialPaid;
                status.Text = "Deactivation did not complete. This installation's authorization stays suspended until the original deactivation is retried or completed offline.\n" + exception.Message;
            }
        }

        /// <summary>
        /// Lists the exception types treated as a recoverable service failure: network, timeout,
        /// file and permission errors, malformed JSON or data, cryptographic errors and invalid
        /// state.
        /// </summary>
        private static bool IsLicensingFailure(Exception exception)
            => exception is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException
                or System.Text.Json.JsonException or NotSupportedException or InvalidDataException
                or System.Security.Cryptography.CryptographicException or InvalidOperationException;
    }
}
