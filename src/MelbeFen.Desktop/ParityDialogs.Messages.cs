/*
 * Builds the application's small modal dialogs in code with Avalonia: the about box, confirmation
 * and notice prompts, the update offer, the recording-history picker and the stem color picker.
 * Each dialog is a new Window centered on the owner window passed in. Results come back through
 * ShowDialog, which passes along whatever value a button hands to Close. ConfirmAndClearModelCache
 * chains the other dialogs: it measures the cache, confirms with the user, clears the cache,
 * refreshes the caller and reports the outcome, with notices for the early exits and for failures.
 */
namespace MelbeFen.Desktop;

using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

internal static partial class ParityDialogs
{
    /// <summary>
    /// ShowDialog is not awaited, so this method returns as soon as the about box opens rather than
    /// when it closes.
    /// </summary>
    public static void ShowAbout(Window owner)
    {
        var dialog = DarkWindow("About CytaZa Pro", 720, 620, 600, 480);
        // The folder is opened through the operating system shell, and the button does nothing
        // when no licenses folder sits beside the executable.
        var viewLicenses = DialogButton("Open license folder", () =>
        {
            var directory = Path.Combine(AppContext.BaseDirectory, "licenses");
            if (Directory.Exists(directory)) Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
        });
        var ffmpeg = DialogButton("FFmpeg project", () => Process.Start(new ProcessStartInfo("https://ffmpeg.org/") { UseShellExecute = true }));
        var close = DialogButton("Close", dialog.Close);
        // Rows are header, license summary, notices text and buttons; only the notices row is
        // star-sized, so it takes up the space left when the window is resized.
        dialog.Content = new Grid { Margin = new(24), RowDefinitions = new("Auto,Auto,*,Auto"), Children =
        {
            new StackPanel { Orientation = Orientation.Horizontal, Children =
            {
                new Image { Source = LoadAboutLogo(), Width = 72, Height = 72, Stretch = Avalonia.Media.Stretch.Uniform,
                    Margin = new(0, 0, 18, 0) },
                new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children =
                {
                    new TextBlock { Text="CytaZa Pro", FontSize=30, FontWeight=Avalonia.Media.FontWeight.Bold },
                    new TextBlock { Text="Musician practice companion • " + Program.ApplicationVersion(), Classes={"subtle"}, Margin=new(0,4,0,0) },
                } },
            } },
            new TextBlock { Text = "CytaZa-owned code is proprietary. CytaZa Free/Core uses a no-cost license; " +
                "CytaZa Pro requires paid, trial, evaluation, or pre-Alpha authorization. " +
                "Open-source components keep their own licenses. " +
                "Pro stem creation uses ONNX Runtime and the MIT-licensed Demucs htdemucs_6s model. " +
                "Copyright, attribution, provenance, and full terms are in the license folder.", TextWrapping=Avalonia.Media.TextWrapping.Wrap, Margin=new(0,18,0,10) }.At(0,1),
            new TextBox { Text=LoadThirdPartyNotices(), IsReadOnly=true, AcceptsReturn=true, TextWrapping=Avalonia.Media.TextWrapping.Wrap, Classes={"card"}, Padding=new(12) }.At(0,2),
            new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right, Margin=new(0,14,0,0), Children={viewLicenses, ffmpeg, close} }.At(0,3),
        } };
        dialog.ShowDialog(owner);
    }
    /// <summary>
    /// Returns null when the asset file is missing, which leaves the Image empty instead of
    /// failing.
    /// </summary>
    static Bitmap? LoadAboutLogo()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "MelbeFen.png");
        return File.Exists(path) ? new Bitmap(path) : null;
    }
    /// <summary>
    /// Falls back to a fixed sentence when the notices file is missing, so the text box is never
    /// blank.
    /// </summary>
    static string LoadThirdPartyNotices()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "licenses", "THIRD_PARTY_NOTICES.md");
        return File.Exists(path) ? File.ReadAllText(path) : "Third-party notices are included with the installed application.";
    }
    /// <summary>
    /// The inventory is measured before anything else so that an unavailable cache or an empty one
    /// ends with a notice and deletes nothing. The exception handler covers every step, including
    /// the measure, clear and refresh delegates, so any failure is logged and shown to the user.
    /// </summary>
    internal static async Task ConfirmAndClearModelCache(Window owner, Func<MelbeFen.Core.ModelCacheInventory> measure, Func<MelbeFen.Pro.Features.CacheClearResult> clear, Action refresh)
    {
        try
        {
            var inventory = measure();
            if (!inventory.Available)
            {
                await ShowNotice(owner, "Model cache unavailable", "Cache inspection is unavailable. Check cache access and contents. No files were deleted.");
                return;
            }
            if (inventory.Files == 0)
            {
                await ShowNotice(owner, "Model cache", "No generated model cache files can be cleared. Other files are retained.");
                return;
            }
            var confirmed = await Confirm(owner, "Clear model cache",
                $"Delete {inventory.Files} generated cache file(s) ({inventory.Bytes:N0} bytes)? Generated stems and other files are retained.");
            // The test against true also treats null, which Confirm returns when its window is
            // closed without either button, as a cancel.
            if (confirmed != true) return;
            var result = clear();
            // refresh runs after clear and before the final notice, so the caller's view is
            // already updated while the user reads the result.
            refresh();
            // The figures come from the clear result rather than the earlier inventory, so they
            // show what was actually deleted.
            await ShowNotice(owner, "Model cache cleared", $"Cleared {result.FilesDeleted} file(s), freeing {result.BytesDeleted:N0} bytes.");
        }
        catch (Exception error)
        {
            MelbeFen.Platform.SupportDiagnostics.Failure("model-cache.clear-failed", "Could not clear model cache.", error);
            await ShowNotice(owner, "Model cache", "Could not clear model cache: " + error.Message);
        }
    }
    /// <summary>
    /// Resolves to true for the confirm button, false for Cancel, and null if the window is closed
    /// any other way.
    /// </summary>
    public static Task<bool?> Confirm(Window owner, string title, string message, string confirmLabel = "Clear")
    {
        var dialog = new Window { Title=title, Width=430, Height=180, CanResize=false, WindowStartupLocation=WindowStartupLocation.CenterOwner };
        var delete = LightButton(confirmLabel, () => dialog.Close(true));
        var cancel = LightButton("Cancel", () => dialog.Close(false));
        dialog.Content = new Grid { Margin=new(20), RowDefinitions=new("*,Auto"), Children=
        {
            new TextBlock { Text=message, TextWrapping=Avalonia.Media.TextWrapping.Wrap, VerticalAlignment=VerticalAlignment.Center },
            new StackPanel { Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right, Children={delete,cancel} }.At(0,1),
        } };
        return dialog.ShowDialog<bool?>(owner);
    }
    /// <summary>
    /// Resolves to the UpdateChoice value of the clicked button, or null if the window is closed
    /// without one.
    /// </summary>
    internal static Task<string> ShowUpdateAvailable(Window owner, string version, int revision, string details)
    {
        var dialog = new Window { Title="Update available", Width=560, Height=230, CanResize=false, WindowStartupLocation=WindowStartupLocation.CenterOwner };
        var install = LightButton("Update now", () => dialog.Close(UpdateChoice.UpdateNow));
        var later = LightButton("Remind me later", () => dialog.Close(UpdateChoice.Later));
        var ignore = LightButton("Ignore this update", () => dialog.Close(UpdateChoice.IgnoreUpdate));
        // Revision is shown only when it is positive: version "2.1" with revision 3 gives "2.1
        // (revision 3)", and with revision 0 gives just "2.1".
        string label = version + (revision > 0 ? $" (revision {revision})" : "");
        dialog.Content = new Grid { Margin=new(20), RowDefinitions=new("*,Auto"), Children=
        {
            new TextBlock { Text="CytaZa Pro " + label + " is available.\n\n" + details, TextWrapping=Avalonia.Media.TextWrapping.Wrap, VerticalAlignment=VerticalAlignment.Center },
            new StackPanel { Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right, Children={install,later,ignore} }.At(0,1),
        } };
        return dialog.ShowDialog<string>(owner);
    }
    /// <summary>
    /// The returned task completes when the notice closes, which lets callers await it before going
    /// on.
    /// </summary>
    public static Task ShowNotice(Window owner, string title, string message)
    {
        var dialog = new Window { Title=title, Width=455, Height=205, CanResize=false, WindowStartupLocation=WindowStartupLocation.CenterOwner };
        var close = LightButton("Close", dialog.Close);
        dialog.Content = new Grid { Margin=new(20), RowDefinitions=new("*,Auto"), Children=
        {
            new TextBlock { Text=message, TextWrapping=Avalonia.Media.TextWrapping.Wrap, VerticalAlignment=VerticalAlignment.Center },
            new StackPanel { Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right, Children={close} }.At(0,1),
        } };
        return dialog.ShowDialog(owner);
    }
    /// <summary>
    /// The list starts with currentIndex selected, and the result is the index into entries, not
    /// the entry text.
    /// </summary>
    public static Task<int?> SelectHistory(Window owner, IReadOnlyList<string> entries, int currentIndex)
    {
        var dialog = new Window { Title="Recording history", Width=520, Height=420, CanResize=true, WindowStartupLocation=WindowStartupLocation.CenterOwner };
        var list = new ListBox { ItemsSource=entries, SelectedIndex=currentIndex, Margin=new(0,10,0,10) };
        // ListBox reports -1 when nothing is selected, and this is mapped to null so it means the
        // same as Close.
        var restore = LightButton("Restore selected", () => dialog.Close(list.SelectedIndex >= 0 ? list.SelectedIndex : null));
        var close = LightButton("Close", () => dialog.Close(null));
        dialog.Content = new Grid { Margin=new(20), RowDefinitions=new("Auto,*,Auto"), Children=
        {
            new TextBlock { Text="Select a saved recording state to restore. CytaZa Pro retains the latest 100 recording changes.", TextWrapping=Avalonia.Media.TextWrapping.Wrap },
            list.At(0,1),
            new StackPanel { Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right, Spacing=6, Children={restore,close} }.At(0,2),
        } };
        return dialog.ShowDialog<int?>(owner);
    }
    /// <summary>
    /// Edits a copy of the target's text and writes it back only on "Use color", so Cancel leaves
    /// the target unchanged.
    /// </summary>
    static void ShowColorPicker(Window owner, TextBox target)
    {
        var value=new TextBox { Text=target.Text, Width=120 };
        var preview=new Border { Width=52, Height=28, BorderBrush=Avalonia.Media.Brush.Parse("#707070"), BorderThickness=new(1)};
        // Setting value.Text here also fires the TextChanged handler below, which parses the same
        // color a second time.
        void apply(string hex){value.Text=hex;preview.Background=Avalonia.Media.Brush.Parse(hex);}
        var palette=new WrapPanel { Orientation=Orientation.Horizontal, Width=304 };
        foreach(var color in new[]{"#E53935","#FF6B6B","#FB8C00","#FF9F43","#FDD835","#FFD166","#43A047","#66E08A","#00ACC1","#4DD0E1","#1E88E5","#65B9FF","#3949AB","#5C6BC0","#8E24AA","#B388FF","#D81B60","#EC407A","#11161C","#34414F","#607D8B","#9E9E9E","#E8EDF3","#FFFFFF"})
        {
            var swatch=new Button{Width=42,Height=30,Margin=new(4),Padding=new(0),Background=Avalonia.Media.Brush.Parse(color),BorderThickness=new(1),BorderBrush=Avalonia.Media.Brush.Parse("#707070")};
            // Each swatch captures its own loop variable, so a click applies that swatch's color.
            ToolTip.SetTip(swatch,color); swatch.Click+=(_,_)=>apply(color); palette.Children.Add(swatch);
        }
        // The preview is seeded from the current text only when IsHexColor accepts it, so a blank
        // or malformed starting value leaves the preview empty.
        if(MelbeFen.Pro.Features.PreferenceDefaults.IsHexColor(value.Text)) apply(value.Text);
        // While typing, the preview changes only for text that IsHexColor accepts, so it keeps the
        // last accepted color between keystrokes.
        value.TextChanged+=(_,_)=>{if(MelbeFen.Pro.Features.PreferenceDefaults.IsHexColor(value.Text))preview.Background=Avalonia.Media.Brush.Parse(value.Text);};
        var dialog=new Window{Title="Stem color",Width=360,Height=285,CanResize=false,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        var use=LightButton("Use color",()=>{target.Text=value.Text;dialog.Close();}); var cancel=LightButton("Cancel",dialog.Close);
        dialog.Content=new StackPanel{Margin=new(18),Children={new TextBlock{Text="Choose a palette color or enter #RRGGBB",Margin=new(0,0,0,8)},palette,new StackPanel{Orientation=Orientation.Horizontal,Spacing=10,Margin=new(0,8,0,0),Children={preview,value}},new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Children={use,cancel}}}};
        dialog.ShowDialog(owner);
    }
    /// <summary>
    /// Sets only the title, the size, the minimum size and centering on the owner; the caller
    /// supplies the content.
    /// </summary>
    static Window DarkWindow(string title, double width, double height, double minWidth, double minHeight) =>
        new() { Title=title, Width=width, Height=height, MinWidth=minWidth, MinHeight=minHeight, WindowStartupLocation=WindowStartupLocation.CenterOwner };
    /// <summary>
    /// The label and note stack vertically inside an 18-unit margin, because a StackPanel is
    /// vertical unless told otherwise.
    /// </summary>
    static StackPanel DialogSection(string title, string note) => new() { Margin=new(18), Children={ Label(title), Note(note) } };
}
