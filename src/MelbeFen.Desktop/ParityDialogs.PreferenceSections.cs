/*
 * Builds the Storage, Colors and Audio pages of the Preferences window as Avalonia control trees,
 * plus the small layout helpers they share. Callers create the input controls (text boxes, combo
 * boxes, check boxes, status text) and pass them in, so these builders mostly arrange them and
 * attach button handlers. The storage page has the most behaviour of its own: it measures the
 * optimized model cache when built, asks for confirmation before clearing, reports what was
 * removed, then measures again. DialogFooter and DialogButton supply the button rows for the small
 * modal windows the storage page opens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Core;
using MelbeFen.Platform;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

internal static partial class ParityDialogs
{
    /// <summary>
    /// Returns the Storage page. The caller keeps ownership of the path box and the optional format
    /// selector. The two cache delegates default to measuring and clearing
    /// ModelCacheMaintenance.DefaultPath when null, so callers can point the page at another cache.
    /// recoverDefaultStorage is only passed through to the folder picker.
    /// </summary>
    internal static Control BuildStoragePreferences(
        TextBox path,
        Window owner,
        Func<ModelCacheInventory>? measureCache = null,
        Func<CacheClearResult>? clearCache = null,
        ComboBox? stemFormat = null,
        Func<Task>? recoverDefaultStorage = null)
    {
        measureCache ??= () => ModelCacheMaintenance.Measure(ModelCacheMaintenance.DefaultPath);
        clearCache ??= () => ModelCacheMaintenance.Clear(ModelCacheMaintenance.DefaultPath);
        TextBlock summary = new()
        {
            Name = "ModelCacheSummary",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        // Measures the cache and writes a one-line summary. When the inventory has a restriction
        // reason, that reason replaces the file/size text. The measurement runs on the caller's
        // thread and only the Text assignment is sent to the UI thread.
        async Task Refresh()
        {
            ModelCacheInventory inventory = measureCache();
            string text = inventory.ClearRestrictionReason is null
                ? $"{inventory.Files} files in {Mb(inventory.TotalBytes)}. Recording stems and mixer snapshots are not included."
                : inventory.ClearRestrictionReason;
            // If dispatching to the UI thread throws, the text is assigned directly as a fallback,
            // so the summary is still filled in.
            try { await Dispatcher.UIThread.InvokeAsync(() => summary.Text = text); }
            catch { summary.Text = text; }
        }
        // Fire-and-forget: the page is returned without waiting for the first measurement, and the
        // summary stays empty until it completes.
        _ = Refresh();
        StackPanel panel = new() { Margin = new Thickness(18) };
        panel.Children.Add(Label("Default stem storage"));
        panel.Children.Add(Note("Each source track receives a stable, collision-safe subfolder in your selected location."));
        // Three-column row: the caller's path box stretches in column 0, and the two buttons take
        // their natural widths in columns 1 and 2.
        panel.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Children =
            {
                path,
                At<Button>(PreferenceButton("Browse...", () => _ = PickStemFolderAsync(owner, path, recoverDefaultStorage)), 1, 0),
                At<Button>(PreferenceButton("Use default", () =>
                {
                    // The default path is written into the box first, then the same picker flow as
                    // Browse runs, so the default goes through that flow rather than being
                    // accepted silently.
                    path.Text = PreferenceDefaults.StemStoragePath;
                    _ = PickStemFolderAsync(owner, path, recoverDefaultStorage);
                }), 2, 0)
            }
        });
        panel.Children.Add(Note("Changing this path offers to move folders from your current storage, including recordings and history. Apply saves without closing; Save closes Preferences. Cancel does not undo changes already applied. Legacy folders beside source tracks stay where they are."));
        panel.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 18) });
        panel.Children.Add(Label("Stem file format"));
        // Without a selector from the caller, a fresh one preselected to FLAC is shown. The caller
        // then has no reference to it, so its choice cannot be read back from here.
        panel.Children.Add(stemFormat ?? CreateStemFormatSelector(StemFileFormat.Flac));
        panel.Children.Add(Note("Applies only to new or explicitly regenerated stems. Existing complete WAV and FLAC sets are retained and reused."));
        panel.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 18) });
        panel.Children.Add(Label("Optimized model cache"));
        panel.Children.Add(Note("Disposable optimized ONNX model files are stored under Local AppData. Generated stems and mixer settings are never affected."));
        panel.Children.Add(summary);
        panel.Children.Add(LightButton("Clear model cache...", async () =>
        {
            // Measures again at click time rather than reusing the summary's figures, so the
            // decision reflects the cache as it is now.
            ModelCacheInventory before = measureCache();
            // An empty cache or a restricted cache gets an information window with a single OK
            // button and returns before any clearing. The restriction reason, when present, takes
            // priority over the "nothing to remove" text.
            if (before.TotalBytes == 0 || before.ClearRestrictionReason is not null)
            {
                await Dispatcher.UIThread.InvokeAsync(() => _ = new Window
                {
                    Title = "Model Cache",
                    MinWidth = 360,
                    MinHeight = 160,
                    MaxWidth = 520,
                    Content = new StackPanel
                    {
                        Margin = new Thickness(20),
                        Children =
                        {
                            Note(before.ClearRestrictionReason ?? "There are no cached optimized model files to remove."),
                            DialogFooter(null!, null, "OK")
                        }
                    }
                }.ShowDialog(owner));
                return;
            }
            // The confirmation dialog is passed to its own footer. Only the "Clear Cache" button
            // closes it with true, which is the one path that reaches clearCache below.
            Window dialog = new() { Title = "Clear Model Cache", MinWidth = 410, MaxWidth = 480, CanResize = false };
            dialog.Content = new StackPanel
            {
                Margin = new Thickness(20),
                Children =
                {
                    Label("Clear optimized model cache?"),
                    Note($"{before.Files} disposable model files use about {Mb(before.TotalBytes)}. Recording stems and mixer snapshots will be kept. Clearing can require an online and more CPU-intensive optimization the next time a source track is prepared."),
                    DialogFooter(dialog, null, "Clear Cache")
                }
            };
            // Cancel and Save close without a result, which comes back as false from
            // ShowDialog<bool> and stops here.
            if (!(await (Dispatcher.UIThread.InvokeAsync(() => dialog.ShowDialog<bool>(owner))))) return;
            CacheClearResult result = clearCache();
            int verifiedFiles = Math.Min(result.FilesRemoved, int.MaxValue);
            // A negative verified byte count is clamped to 0 before it is formatted.
            long reachableBytes = Math.Max(result.BytesVerified, 0);
            string message;
            // Unreachable bytes take precedence over the other cases. For example, 40 files
            // verified at 120 MB with 2 unreachable paths still gets this message, reporting both
            // figures, rather than the plain success text.
            if (result.UnreachableBytes > 0)
            {
                message = $"Cleared {verifiedFiles} verified model-cache files ({Mb(reachableBytes)}). {result.UnreachableFiles} paths / {Mb(result.UnreachableBytes)} could not be verified and were not counted as cleared.";
            }
            else if (result.BytesVerified <= 0)
            {
                message = verifiedFiles > 0
                    ? $"Cleared {verifiedFiles} zero-byte model-cache files. No model audio was stranded."
                    : $"No verified model cache was removed. Stems and mixer settings were not affected.{(result.Message is null ? "" : " " + result.Message)}";
            }
            else
            {
                // Normal success case. It also reports BytesRetained, the cache size left for
                // other versions or roots that were not inspected.
                message = $"Cleared {verifiedFiles} optimized model files ({Mb(reachableBytes)}). {Mb(result.BytesRetained)} remain for other versions or uninspected roots.";
            }
            await Dispatcher.UIThread.InvokeAsync(() => _ = new Window
            {
                Title = "Model Cache",
                MinWidth = 360,
                MinHeight = 150,
                MaxWidth = 500,
                Content = new StackPanel { Margin = new Thickness(20), Children = { Note(message), DialogFooter(null!, null, "OK") } }
            }.ShowDialog(owner));
            // Remeasures after the result window closes, so the summary shows the cache as it is
            // after clearing.
            await Refresh();
        }));
        return panel;
    }

    /// <summary>
    /// The selection is index-based. Wav maps to index 1 and every other format maps to index 0
    /// (FLAC), so code that reads SelectedIndex must use the same order as the item list.
    /// </summary>
    internal static ComboBox CreateStemFormatSelector(StemFileFormat format) => new()
    {
        Name = "StemFileFormat",
        ItemsSource = new[] { "FLAC — lossless, smaller (Recommended)", "WAV PCM 16-bit — uncompressed, maximum compatibility" },
        SelectedIndex = format == StemFileFormat.Wav ? 1 : 0,
        Margin = new Thickness(0, 7, 0, 10)
    };

    /// <summary>
    /// Returns the Colors page. It fills boxes with one text box per default stem-colour key, so
    /// the caller can read the edited hex values back by key.
    /// </summary>
    private static Control BuildColorPreferences(DesktopPreferences initial, Dictionary<string, TextBox> boxes, Window owner, ComboBox scheme)
    {
        Grid grid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto")
        };
        int index = 0;
        foreach (KeyValuePair<string, string> item in PreferenceDefaults.StemColors)
        {
            // A colour saved in the initial preferences wins. A key missing from the saved colours
            // falls back to the palette default, so every default key gets a box.
            TextBox box = PreferenceTextBox(initial.StemColors.TryGetValue(item.Key, out string? value) ? value : item.Value);
            boxes[item.Key] = box;
            StackPanel row = new() { Margin = new Thickness(0, 3, 10, 3) };
            row.Children.Add(new TextBlock { Text = item.Key });
            row.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { box, At<Button>(PreferenceButton("Pick...", () => ShowColorPicker(TopLevel.GetTopLevel(box) as Window ?? owner, box)), 1, 0) }
            });
            // Lays the entries out two per row, left to right. Index 0 goes to column 0, row 0;
            // index 1 to column 1, row 0; index 2 to column 0, row 1; and so on.
            Grid.SetColumn(row, index % 2);
            Grid.SetRow(row, index / 2);
            grid.Children.Add(row);
            index++;
        }
        ScrollViewer scroll = new();
        StackPanel panel = new() { Margin = new Thickness(18) };
        panel.Children.Add(Label("Application theme"));
        panel.Children.Add(AudioPreferenceRow("Color scheme", scheme));
        panel.Children.Add(Note("Theme changes apply when you save or apply Preferences."));
        panel.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 18) });
        panel.Children.Add(Label("Multitrack colors"));
        panel.Children.Add(Note("Enter a #RRGGBB value or choose Pick... to select a color. Restore defaults returns the original seven-lane palette."));
        panel.Children.Add(grid);
        panel.Children.Add(LightButton("Restore default colors", () =>
        {
            // Writes defaults into the boxes by key. This relies on the loop above having
            // registered a box for every default key.
            foreach (KeyValuePair<string, string> item in PreferenceDefaults.StemColors)
                boxes[item.Key].Text = item.Value;
        }));
        scroll.Content = panel;
        return scroll;
    }

    /// <summary>
    /// Returns the Audio page. Every control and action comes from the caller, and this method only
    /// orders them into labelled rows. isMac decides the captions and whether the ASIO rows are
    /// shown.
    /// </summary>
    private static Control BuildAudioPreferences(
        bool isMac,
        CheckBox enabled,
        ComboBox preset,
        ComboBox trackEnd,
        ComboBox backend,
        ComboBox output,
        ComboBox sourceKind,
        ComboBox input,
        ComboBox inputChannel,
        ComboBox channelMode,
        ComboBox sampleRate,
        ComboBox bitDepth,
        ComboBox buffer,
        ComboBox asioDriver,
        ComboBox asioInput,
        ComboBox asioOutput,
        NumericUpDown compensation,
        CheckBox manualCompensation,
        TextBlock calibrationStatus,
        NumericUpDown monitorLevel,
        TextBlock effectiveBuffer,
        TextBlock inputRouteStatus,
        Action refreshDevices,
        Action openAsioPanel,
        Action detectLatency)
    {
        ScrollViewer scroll = new();
        StackPanel panel = new() { Margin = new Thickness(18) };
        panel.Children.Add(Label("Playback and recording devices"));
        panel.Children.Add(Note(isMac
            ? "Choose the Core Audio playback and recording devices available in macOS Sound settings."
            : "Choose the same Windows playback and recording devices available in Windows Sound settings."));
        panel.Children.Add(AudioPreferenceRow("Connection", backend));
        // On macOS, an empty Border takes the place of each ASIO row, so the panel's child
        // sequence stays the same on both platforms.
        panel.Children.Add(isMac ? new Border() : AudioPreferenceRow("ASIO interface", asioDriver));
        panel.Children.Add(isMac ? new Border() : AudioPreferenceRow("ASIO input channel", asioInput));
        panel.Children.Add(isMac ? new Border() : AudioPreferenceRow("ASIO output channel", asioOutput));
        panel.Children.Add(isMac ? new Border() : LightButton("Open ASIO driver settings...", openAsioPanel));
        panel.Children.Add(AudioPreferenceRow("Playback device", output));
        panel.Children.Add(AudioPreferenceRow("Recording source", sourceKind));
        panel.Children.Add(AudioPreferenceRow("Source device", input));
        panel.Children.Add(AudioPreferenceRow("Input channel", inputChannel));
        panel.Children.Add(inputRouteStatus);
        panel.Children.Add(AudioPreferenceRow("Channels", channelMode));
        panel.Children.Add(LightButton("Refresh devices", refreshDevices));
        panel.Children.Add(Note(isMac
            ? "macOS records a microphone or line input. Device changes apply when you save Preferences."
            : "Recording input includes microphones, line inputs, and Stereo Mix endpoints. Playback output loopback records a selected Windows playback device. Device changes apply when you save Preferences."));
        panel.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 14) });
        panel.Children.Add(Label("Recording quality and latency"));
        panel.Children.Add(AudioPreferenceRow("PCM sample rate", sampleRate));
        panel.Children.Add(AudioPreferenceRow("PCM bit depth", bitDepth));
        panel.Children.Add(AudioPreferenceRow(isMac ? "Core Audio buffer" : "WASAPI buffer", buffer));
        panel.Children.Add(AudioPreferenceRow("Latency compensation (ms)", compensation));
        // Pairs the detect button with the caller's calibration status text on one row.
        panel.Children.Add(AudioDetectionRow(LightButton("Detect settings...", detectLatency), calibrationStatus));
        panel.Children.Add(manualCompensation);
        panel.Children.Add(Note(isMac
            ? "Block size controls stability only. Automatic detection aligns completed takes. Manual override is an advanced fallback."
            : "Automatic detection aligns completed takes for the selected Windows route. Manual override is an advanced fallback; positive values move a completed take earlier."));
        panel.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 14) });
        panel.Children.Add(new Separator { Margin = new Thickness(0, 16, 0, 14) });
        panel.Children.Add(Label("Default equalizer for new tracks"));
        panel.Children.Add(enabled);
        panel.Children.Add(AudioPreferenceRow("Preset", preset));
        panel.Children.Add(Note("Previously saved per-track EQ settings always take precedence."));
        panel.Children.Add(Label("When a track finishes without an active loop"));
        panel.Children.Add(trackEnd);
        panel.Children.Add(Note("Replay is the default. Play next stops at the end of the playlist."));
        scroll.Content = panel;
        return scroll;
    }

    /// <summary>
    /// Runs the device refresh and turns a null result or any exception into the empty snapshot. A
    /// failure is logged as a support warning, so callers always get a usable catalog.
    /// </summary>
    private static MelbeFen.Audio.SoundTouch.AudioDeviceCatalogSnapshot SafeRefreshAudioDevices(
        Func<MelbeFen.Audio.SoundTouch.AudioDeviceCatalogSnapshot> refresh)
    {
        try
        {
            return refresh() ?? MelbeFen.Audio.SoundTouch.AudioDeviceCatalogSnapshot.Empty;
        }
        catch (Exception exception)
        {
            MelbeFen.Platform.SupportDiagnostics.Warning("audio.device-refresh-failed", "Could not refresh audio devices.", exception);
            return MelbeFen.Audio.SoundTouch.AudioDeviceCatalogSnapshot.Empty;
        }
    }

    /// <summary>
    /// Two-column row with a fixed 190-unit label column, so labels on every audio row line up. The
    /// control fills the rest.
    /// </summary>
    private static Control AudioPreferenceRow(string label, Control control)
    {
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("190,*"), Margin = new Thickness(0, 7, 0, 0) };
        TextBlock text = new() { Text = label, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(text);
        row.Children.Add(At<Control>(control, 1, 0));
        return row;
    }

    /// <summary>
    /// Uses the same 190-unit grid as AudioPreferenceRow, with the button in the label column. It
    /// changes the passed button's margin and the status block's alignment in place.
    /// </summary>
    private static Control AudioDetectionRow(Button detect, TextBlock status)
    {
        detect.Margin = new Thickness(0);
        status.VerticalAlignment = VerticalAlignment.Center;
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("190,*"), Margin = new Thickness(0, 7, 0, 0) };
        row.Children.Add(detect);
        row.Children.Add(At<TextBlock>(status, 1, 0));
        return row;
    }

    /// <summary>
    /// Bold section heading used throughout the pages.
    /// </summary>
    private static TextBlock Label(string text) => new() { Text = text, FontWeight = FontWeight.SemiBold };

    /// <summary>
    /// Wrapped explanatory text styled with the "subtle" class and spaced below its control.
    /// </summary>
    private static TextBlock Note(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Classes = { "subtle" },
        Margin = new Thickness(0, 6, 0, 10)
    };

    /// <summary>
    /// One 48-unit-high row: the shortcut name in a double-width column, then the primary key text
    /// with its Change button, then the alternate key text with its Change button.
    /// </summary>
    private static Control ShortcutRow(string label, string primary, string alternate)
    {
        Grid grid = new()
        {
            Height = 48,
            Margin = new Thickness(6, 0),
            ColumnDefinitions = new ColumnDefinitions("2*,*,Auto,*,Auto")
        };
        TextBlock name = new() { Text = label, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(name);
        TextBlock firstValue = new() { Text = primary, Classes = { "subtle" }, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(At<TextBlock>(firstValue, 1, 0));
        grid.Children.Add(At<Button>(new Button { Content = "Change", Padding = new Thickness(8, 4) }, 2, 0));
        TextBlock secondValue = new() { Text = alternate, Classes = { "subtle" }, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(At<TextBlock>(secondValue, 3, 0));
        grid.Children.Add(At<Button>(new Button { Content = "Change", Padding = new Thickness(8, 4) }, 4, 0));
        return grid;
    }

    /// <summary>
    /// Builds a right-aligned button row. An optional single-item preset combo comes first, then
    /// one button per action, each closing its window with true, then Cancel and Save.
    /// </summary>
    private static StackPanel DialogFooter(Window window, string? preset, params string[] actions)
    {
        StackPanel footer = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        if (preset is not null)
            footer.Children.Add(new ComboBox { ItemsSource = new[] { preset }, SelectedIndex = 0, Width = 156 });
        foreach (string action in actions)
        {
            Button button = new() { Content = action };
            // The window is looked up when the button is clicked rather than when it is built,
            // because the button is not yet in a window here.
            button.Click += (_, _) => (TopLevel.GetTopLevel(button) as Window)?.Close(true);
            footer.Children.Add(button);
        }
        // Closes the given window, or the footer's own window when window is null, with no result.
        footer.Children.Add(DialogButton("Cancel", () => (window ?? TopLevel.GetTopLevel(footer) as Window)?.Close()));
        footer.Children.Add(DialogButton("Save", () => (window ?? TopLevel.GetTopLevel(footer) as Window)?.Close()));
        return footer;
    }

    private static Button DialogButton(string label, Action action)
    {
        // MinWidth 90 keeps short labels such as "Save" at the same width as longer ones.
        Button button = new() { Content = label, MinWidth = 90 };
        button.Click += (_, _) => action();
        return button;
    }
}
