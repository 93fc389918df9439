/*
 * Drives the licensing, colour-picker and preferences dialogs through small state objects whose
 * fields are the dialog's controls and callbacks, so event handlers can share them without
 * closures. For paid commercial builds, licensing actions run one at a time through
 * RunCommercialActionAsync. It locks every button while an action runs, then rebuilds their
 * enabled state from the manager through RenderStatus, or through RenderKeychainReadFailure when a
 * secure-storage read needs retrying. Closing the window disposes the manager and reports whether
 * the user was accepted. The colour and preferences states accept or apply user input, and the
 * static helpers at the end build consistently sized buttons and text boxes and place them in
 * grids.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MelbeFen.Core;
using MelbeFen.Licensing;
using MelbeFen.Pro.Features;
using System.ComponentModel;

namespace MelbeFen.Desktop;

internal static partial class ParityDialogs
{
    private sealed partial class LicenseDialogState
    {
        public bool operationInProgress;
        public DesktopLicenseManager manager = null!;
        public Action<bool>? completed;
        public bool accepted;
        public bool startupGate;
        public bool paidDeactivationFailed;
        public Window window = null!;
        public bool closeAfterOperation;
        public Button close = null!;
        public Button activate = null!;
        public Button validate = null!;
        public Button deactivate = null!;
        public Button retryOriginal = null!;
        public Button exportOffline = null!;
        public Button exportDeactivation = null!;
        public Button importOffline = null!;
        public Button retryKeychain = null!;
        public bool keychainReadsRestored;
        public TextBlock status = null!;
        public TextBox code = null!;

        /// <summary>
        /// Blocks the window from closing while an action is running, so the manager is not
        /// disposed under a pending operation; HandleClose records the request instead.
        /// </summary>
        internal void HandleWindowClosing(object? _, WindowClosingEventArgs args)
        {
            if (operationInProgress)
            {
                args.Cancel = true;
            }
        }

        /// <summary>
        /// Disposes the manager before the callback runs, so the callback receives only the
        /// accepted flag and never a live manager.
        /// </summary>
        internal void HandleWindowClosed(object? _, EventArgs __)
        {
            manager.Dispose();
            completed?.Invoke(accepted);
        }

        internal void HandleContinue()
        {
            // Outside the startup gate the user is accepted whenever no Keychain retry is pending,
            // whatever the licence state. At the gate the status must also be valid and no paid
            // deactivation may have failed.
            accepted = !manager.CanRetryKeychainAccess &&
                       (!startupGate || (!paidDeactivationFailed && manager.GetStatus().IsValid));
            window.Close();
        }

        /// <summary>
        /// A close requested mid-operation is deferred by setting closeAfterOperation, which the
        /// finally block of RunCommercialActionAsync honours once the action ends.
        /// </summary>
        internal void HandleClose()
        {
            accepted = false;
            if (operationInProgress)
            {
                closeAfterOperation = true;
                return;
            }

            window.Close();
        }

        internal async Task RunCommercialActionAsync(Func<Task> action)
        {
            // Outside paid commercial mode the action runs directly, with no re-entrancy guard and
            // no button locking.
            if (!LicensingEndpointPolicy.CommercialPaid)
            {
                await action();
                return;
            }

            // A second click while an action runs is dropped rather than queued.
            if (operationInProgress)
            {
                return;
            }

            operationInProgress = true;
            close.IsEnabled = activate.IsEnabled = validate.IsEnabled = deactivate.IsEnabled = retryOriginal.IsEnabled = exportOffline.IsEnabled = exportDeactivation.IsEnabled = importOffline.IsEnabled = retryKeychain.IsEnabled = false;
            try
            {
                await action();
            }
            finally
            {
                // The flag must be cleared before RenderStatus, which returns early while an
                // operation is marked in progress. This block also runs when the action throws.
                operationInProgress = false;
                if (closeAfterOperation)
                {
                    window.Close();
                }
                else
                {
                    // Only these three are switched back on directly; the branch below decides the
                    // rest, and the keychain branch turns export and import off again.
                    close.IsEnabled = exportOffline.IsEnabled = importOffline.IsEnabled = true;
                    if (manager.CanRetryKeychainAccess)
                    {
                        RenderKeychainReadFailure();
                    }
                    else
                    {
                        RenderStatus(manager.GetStatus());
                    }
                }
            }
        }

        internal void RenderKeychainReadFailure()
        {
            // The retry button stays visible and usable until one retry reports reads restored.
            // After that it is hidden and only Close remains enabled.
            retryKeychain.IsVisible = retryKeychain.IsEnabled = !keychainReadsRestored;
            activate.IsEnabled = validate.IsEnabled = deactivate.IsEnabled = retryOriginal.IsEnabled =
                exportOffline.IsEnabled = exportDeactivation.IsEnabled = importOffline.IsEnabled = false;
        }

        internal void RenderStatus(LicenseValidationResult result)
        {
            // Skipped mid-operation so controls stay locked; RunCommercialActionAsync re-renders
            // once the action finishes.
            if (operationInProgress)
            {
                return;
            }

            var pending = manager.PendingCommercialOperation;
            bool unresolved;
            try
            {
                unresolved = manager.HasUnresolvedOfflineTransfer();
            }
            catch (Exception exception)
            {
                manager.NoteKeychainReadFailure(exception);
                unresolved = true;
            }
            if (manager.CanRetryKeychainAccess)
            {
                RenderKeychainReadFailure();
                return;
            }
            // While an offline transfer is unresolved, this button re-exports the original request
            // rather than starting a new one.
            exportOffline.Content = unresolved ? "Export original request again" : "Use another device";
            retryOriginal.Content = pending switch
            {
                "activate" => "Retry original activation",
                "renew" => "Retry original renewal",
                "deactivate" => "Retry original deactivation",
                "unavailable" => "Original request unavailable",
                _ => "Retry original operation"
            };
            retryOriginal.IsVisible = pending is not null;
            // The pattern applies to pending alone, so "unavailable" or any other value leaves the
            // button visible but disabled.
            retryOriginal.IsEnabled = !unresolved && pending is "activate" or "renew" or "deactivate";
            activate.IsEnabled = pending is null && !unresolved;
            // Validate, deactivate and deactivation export all need an existing licence, no
            // pending operation and no unresolved transfer.
            var canSuspend = result.License is not null && pending is null && !unresolved;
            validate.IsEnabled = deactivate.IsEnabled = canSuspend;
            exportDeactivation.IsEnabled = result.License is not null && pending is null && !unresolved;
        }

        internal void ApplyResult(LicenseValidationResult result)
        {
            // Each freshly applied result clears the paid-deactivation failure that would
            // otherwise block acceptance in HandleContinue.
            paidDeactivationFailed = false;
            status.Text = !result.IsValid || result.License is null
                ? "Not active\n" + result.Message
                : $"Active\nLicense: {result.License.LicenseId}\nEdition/channel: {result.License.Edition} / {result.License.Channel}\nExpires: {(result.License.ExpiresAt is null ? "No fixed date" : result.License.ExpiresAt.Value.LocalDateTime.ToString("g"))}\n{result.Message}";
            var pending = manager.PendingCommercialOperation;
            if (pending is not null)
            {
                status.Text += pending == "unavailable"
                                   ? "\nThe original request cannot be read. Repair secure storage; no replacement request will be created."
                                   : "\nAn original licensing operation is unresolved. Retry it before starting a different operation.";
            }
            RenderStatus(result);
            // Replaces the whole status text, because the licence details above cannot be trusted
            // while Keychain access is denied.
            if (manager.CanRetryKeychainAccess)
            {
                status.Text = "macOS denied access to an existing licensing record. Retry Keychain Access to request authorization.";
            }
            // "Continue" appears only at the startup gate with a valid result; every other case
            // reads "Close".
            close.Content = startupGate && result.IsValid && !manager.CanRetryKeychainAccess ? "Continue" : "Close";
        }

        internal async void HandleActivate(object? _, Avalonia.Interactivity.RoutedEventArgs __) => await RunCommercialActionAsync(() => ValidateInteractiveAsync(() => manager.ActivateAsync(code.Text ?? string.Empty)));

        internal async void HandleRenew(object? _, Avalonia.Interactivity.RoutedEventArgs __)
            => await RunCommercialActionAsync(async () =>
            {
                var existing = manager.GetStatus();
                // Falls back to an activation request when there is no licence or the licence was
                // terminated in software, otherwise asks for renewal.
                var operation = existing.License is null || existing.Failure == LicenseFailure.TerminatedInSoftware ? "activate" : "renew";
                await SaveOfflineRequestAsync(operation).ConfigureAwait(true);
            });

        internal async void HandleDeactivate(object? _, Avalonia.Interactivity.RoutedEventArgs __)
            => await RunCommercialActionAsync(() => SaveOfflineRequestAsync("deactivate"));

        internal async Task SaveOfflineRequestAsync(string operation)
        {
            try
            {
                // The value returned here is held for the whole picker and write sequence and
                // disposed on every exit path.
                using var _ = App.DeferExternalFilesForStorageOperation();
                var files = window.StorageProvider;
                using var destination = await files.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Save offline licensing request", SuggestedFileName = "MelbeFen-offline-request.json", DefaultExtension = "json" }).ConfigureAwait(true);
                // Cancelling the picker returns before any request is exported, leaving the status
                // text unchanged.
                if (destination is null) return;
                var bytes = await manager.ExportCommercialOfflineAsync(operation);
                if (bytes is null)
                {
                    status.Text = "Offline export is unavailable. Existing authorization is unchanged.";
                    return;
                }
                await using var stream = await destination.OpenWriteAsync().ConfigureAwait(true);
                // Truncates an existing file so that a shorter request does not leave trailing
                // bytes from older content.
                stream.SetLength(0);
                await stream.WriteAsync(bytes);
                await stream.FlushAsync();
                status.Text = "Request saved. On another connected device, open my.melbefen.example/offline and verify purchase ownership to submit it. Transfer the response back here and choose Import offline response. No account registration is required. Keep this request until completed; exporting it again preserves the original request.";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or InvalidOperationException or ArgumentException or FormatException)
            {
                status.Text = "Offline export failed. Existing authorization and pending request are preserved. Repair secure storage or application trust files, then retry.";
            }
            finally
            {
                // Inside RunCommercialActionAsync the re-render is left to its finally block, so
                // this path only matters when the method is called directly.
                if (!operationInProgress)
                {
                    RenderStatus(manager.GetStatus());
                }
            }
        }

        internal async void HandleImportOffline(object? _, Avalonia.Interactivity.RoutedEventArgs __)
            => await RunCommercialActionAsync(async () =>
            {
                try
                {
                    using var _ = App.DeferExternalFilesForStorageOperation();
                    var files = window.StorageProvider;
                    var selected = await files.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Import offline licensing response", AllowMultiple = false }).ConfigureAwait(true);
                    using var source = selected.FirstOrDefault();
                    if (source is null) return;
                    await using var stream = await source.OpenReadAsync().ConfigureAwait(true);
                    using var bytes = new MemoryStream();
                    var buffer = new byte[4096];
                    // Reads in 4096-byte chunks. Four full chunks reach exactly 16,384 bytes and
                    // are accepted; any further byte throws, and because a JsonException is
                    // thrown, the same catch below reports the failure.
                    for (int read; (read = await stream.ReadAsync(buffer)) > 0;)
                    {
                        if (bytes.Length + read > 16_384) throw new System.Text.Json.JsonException("Oversized response.");
                        bytes.Write(buffer, 0, read);
                    }
                    // ApplyResult refreshes the status text and buttons from the imported result.
                    ApplyResult(await manager.ImportCommercialOfflineAsync(bytes.ToArray()));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or InvalidOperationException or ArgumentException or FormatException)
                {
                    status.Text = "Offline import failed. Existing authorization and pending request are preserved. Check the response belongs to this request and installation, then retry.";
                }
                finally
                {
                    if (!operationInProgress)
                    {
                        RenderStatus(manager.GetStatus());
                    }
                }
            });

        internal async void HandleRetryKeychain(object? _, Avalonia.Interactivity.RoutedEventArgs __)
            => await RunCommercialActionAsync(async () =>
            {
                // Does nothing once reads are restored or no retry is needed, so repeated clicks
                // cannot prompt the system again.
                if (keychainReadsRestored || !manager.CanRetryKeychainAccess)
                {
                    return;
                }
                var result = await manager.RetryKeychainAccessAsync().ConfigureAwait(true);
                // Only a full restoration sets this flag, which hides the retry button on the next
                // render; temporary access leaves it available.
                keychainReadsRestored = result == DesktopLicenseManager.KeychainRetryResult.Restored;
                status.Text = result switch
                {
                    DesktopLicenseManager.KeychainRetryResult.Restored
                        => "Keychain reads succeeded. Close and reopen CytaZa to verify licensing.",
                    DesktopLicenseManager.KeychainRetryResult.TemporaryAccess
                        => "macOS allowed the read once, but ongoing Keychain access is still unavailable. You can retry or close.",
                    _ => "Keychain access remains unavailable. You can retry or close.",
                };
            });

        internal async void HandleRetryOriginal(object? _, Avalonia.Interactivity.RoutedEventArgs __)
            => await RunCommercialActionAsync(() => ValidateInteractiveAsync(manager.RetryOriginalCommercialOperationAsync));

        internal async void HandleValidate(object? _, Avalonia.Interactivity.RoutedEventArgs __)
            => await RunCommercialActionAsync(async () =>
            {
                // The argument is true everywhere except at the startup gate, and online
                // validation is required here.
                await ValidateInteractiveAsync(() => manager.ValidateOnlineAsync(!startupGate), requireOnlineValidation: true).ConfigureAwait(true);
                // At the startup gate a failed validation ends the dialog unaccepted. When an
                // action is in progress, HandleClose only defers the close until the action
                // finishes.
                if (startupGate && !manager.GetStatus().IsValid) HandleClose();
            });

        internal async void HandleDeactivateOnline(object? _, Avalonia.Interactivity.RoutedEventArgs __)
            => await RunCommercialActionAsync(DeactivateOnlineAsync);
    }

    /// <summary>
    /// Holds the colour dialog's editor, preview and the text box that receives the chosen value.
    /// </summary>
    private sealed class ColorDialogState
    {
        public TextBox value = null!;
        public Border preview = null!;
        public TextBox target = null!;
        public Window dialog = null!;

        /// <summary>
        /// Swatch colours are parsed without the hex check used for typed input.
        /// </summary>
        internal void SelectColor(string color)
        {
            value.Text = color;
            preview.Background = Brush.Parse(color);
        }

        internal void HandleValueChanged(object? _, TextChangedEventArgs __)
        {
            // Invalid or partial text leaves the preview showing the last valid colour.
            if (PreferenceDefaults.IsHexColor(value.Text))
            {
                preview.Background = Brush.Parse(value.Text!);
            }
        }

        internal void Apply()
        {
            // Invalid text is discarded: the dialog still closes but the target keeps its previous
            // value.
            if (PreferenceDefaults.IsHexColor(value.Text))
            {
                target.Text = value.Text;
            }
            dialog.Close();
        }
    }

    /// <summary>
    /// Each swatch gets its own instance holding its colour, so its click handler needs no captured
    /// variables.
    /// </summary>
    private sealed class ColorSwatchState
    {
        public string color = null!;
        public ColorDialogState parent = null!;

        internal void HandleClick(object? _, Avalonia.Interactivity.RoutedEventArgs __) => parent.SelectColor(color);
    }

    private sealed class PreferencesDialogState
    {
        public Func<ModelCacheInventory> measureCache = null!;
        public TextBlock summary = null!;
        public Func<Task>? recoverDefaultStorage;
        public TextBox path = null!;
        public Window owner = null!;
        public Func<CacheClearResult> clearCache = null!;

        internal void RefreshCacheSummary()
        {
            // The inventory is measured again on every call, so the summary reflects the cache
            // after a clear.
            var inventory = measureCache();
            summary.Text = inventory.Available
                ? $"{inventory.Files} clearable file(s), {inventory.Bytes:N0} bytes. Other files are retained."
                : "Cache size unavailable. Check cache access and contents. Inspection is limited to 4,096 entries.";
        }

        internal Button CreateRecoverButton()
        {
            // The delegate is checked again inside the handler, so a missing callback makes the
            // click do nothing.
            var button = LightButton("Recover default stem folders…", async () =>
            {
                if (recoverDefaultStorage is not null)
                {
                    await recoverDefaultStorage();
                }
            });
            // The button is hidden when no recovery callback was supplied.
            button.IsVisible = recoverDefaultStorage is not null;
            return button;
        }

        internal async void BrowseStemStorage()
        {
            using var storageOperation = App.DeferExternalFilesForStorageOperation();
            // Uses the window that hosts the path box when there is one, and otherwise falls back
            // to the owner.
            var files = (TopLevel.GetTopLevel(path) as Window ?? owner).StorageProvider;
            var folders = await files.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose default stem storage", AllowMultiple = false });
            // A cancelled picker, or a folder without a local path, leaves the current path
            // unchanged.
            var selected = folders.FirstOrDefault()?.TryGetLocalPath();
            if (selected is not null)
            {
                path.Text = selected;
            }
        }

        internal void ResetStemStorage() => path.Text = PreferenceDefaults.StemStoragePath;

        internal async void ClearModelCache()
            => await ConfirmAndClearModelCache(TopLevel.GetTopLevel(path) as Window ?? owner, measureCache, clearCache, RefreshCacheSummary);
    }

    private static Button LightButton(string label, Action? action)
    {
        var result = new Button { Content = label, Padding = new(12, 6), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Margin = new(0, 10, 0, 0) };
        // A null action creates a button with no click handler.
        if (action is not null) result.Click += (_, _) => action();
        return result;
    }

    private static TextBox PreferenceTextBox(string text, double minWidth = 0)
    {
        // Equal Height, MinHeight and MaxHeight pin the box at 28 pixels whatever the layout.
        return new TextBox { Text = text, MinWidth = minWidth, Height = 28, MinHeight = 28, MaxHeight = 28, Padding = new(5, 2), VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new(0) };
    }

    private static Button PreferenceButton(string label, Action? action)
    {
        var control = LightButton(label, action);
        // Pinned to the same 28-pixel height as PreferenceTextBox so that buttons and text boxes
        // line up in a row.
        control.Height = 28; control.MinHeight = 28; control.MaxHeight = 28; control.Padding = new(10, 2); control.Margin = new(2, 0, 0, 0);
        return control;
    }

    /// <summary>
    /// Returns the same control so placement can be chained inline while building a grid; column
    /// and row both default to 0.
    /// </summary>
    private static T At<T>(this T control, int column = 0, int row = 0) where T : Control { Grid.SetColumn(control, column); Grid.SetRow(control, row); return control; }
}
