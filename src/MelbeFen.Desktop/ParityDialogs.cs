/*
 * Builds the app's small modal dialogs and decides whether latency detection should follow a
 * buffer change. Prompt resolves to the trimmed text on Save or to null on Cancel. The playlist
 * dialog maps Save, Don't Save and Cancel to true, false and null, and ConfirmPlaylistSave shows
 * it modally over the given owner.
 */
namespace MelbeFen.Desktop;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Layout;
using Avalonia.Media;
using System.Threading.Tasks;

internal static partial class ParityDialogs
{
    /// <summary>
    /// Detection runs only when it is available, not manually overridden and not yet calibrated.
    /// For example, (true, false, false) gives true, and any other combination gives false.
    /// </summary>
    internal static bool ShouldDetectLatencyAfterBufferChange(
        bool automaticDetectionAvailable, bool manualOverride, bool hasCalibration)
    {
        return automaticDetectionAvailable && !manualOverride && !hasCalibration;
    }

    public static Task<string?> Prompt(Window owner, string title, string label)
    {
        var value = new TextBox { Width = 280 };
        var dialog = DarkWindow(title, 390, 165, 360, 150);
        var save = new Button { Content = "Save", Width = 80 };
        var cancel = new Button { Content = "Cancel", Width = 80 };
        // Trimming means surrounding spaces are never saved. If Text is null, Save also closes
        // with null, so the caller cannot tell it apart from Cancel.
        save.Click += (_, _) => dialog.Close(value.Text?.Trim());
        cancel.Click += (_, _) => dialog.Close(null);
        dialog.Content = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 8, Children =
        {
            new TextBlock { Text = label },
            value,
            new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 8, Children = { save, cancel } }
        } };
        // The task completes when the dialog closes and carries the value that was passed to
        // Close.
        return dialog.ShowDialog<string?>(owner);
    }

    public static Task<bool?> ConfirmPlaylistSave(Window owner) => CreatePlaylistSaveDialog().ShowDialog<bool?>(owner);

    internal static Window CreatePlaylistSaveDialog()
    {
        // The variable is declared before the buttons so their click lambdas can capture it. It is
        // assigned below, before the window can be shown or clicked.
        Window? dialog = null;
        var save = LightButton("Save", () => dialog!.Close(true));
        var discard = LightButton("Don't Save", () => dialog!.Close(false));
        var cancel = LightButton("Cancel", () => dialog!.Close(null));
        save.MinWidth = 90;
        discard.MinWidth = 105;
        cancel.MinWidth = 90;

        dialog = new Window
        {
            Title = "Unsaved playlist",
            Width = 500,
            Height = 175,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Grid
            {
                Margin = new Avalonia.Thickness(20),
                RowDefinitions = new RowDefinitions("*,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        Text = "Would you like to save the current playlist?",
                        FontSize = 15,
                        TextWrapping = TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    At(new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { save, discard, cancel },
                    }, 0, 1),
                }
            }
        };
        // The window is returned unshown, so callers decide how to display it.
        return dialog;
    }
}
