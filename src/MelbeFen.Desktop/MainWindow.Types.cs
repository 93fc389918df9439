/*
 * Provides the window's file picker filters and a modal dialog that asks whether existing stem
 * folders should move to a new storage location. It also holds handlers that refocus content on
 * activation, switch the centre scroller's bar by window height, and remember separate window
 * positions for the compact and full layouts. TransportSymbol draws each transport icon from code
 * geometry instead of images. RecordingRevision and StemControls are small holders: StemControls
 * pairs one stem's mixer widgets with its mutable mute, solo and normalization state.
 */
using MelbeFen.Audio;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Core;
using MelbeFen.Licensing;
using MelbeFen.Pro.Features;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace MelbeFen.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Lists the same seven extensions as AudioExtensions; keep both lists matching so the picker
    /// offers exactly the files the extension checks accept.
    /// </summary>
    private static readonly FilePickerFileType AudioFiles = new("Audio")
    {
        Patterns = new[] { "*.mp3", "*.wav", "*.wma", "*.ogg", "*.flac", "*.aac", "*.m4a" }
    };

    /// <summary>
    /// Each playlist format is a separate entry, so the picker shows M3U, M3U8 and XSPF as distinct
    /// choices.
    /// </summary>
    private static readonly IReadOnlyList<FilePickerFileType> PlaylistFileTypes =
    [
        new("M3U playlist") { Patterns = ["*.m3u"] },
        new("M3U8 playlist") { Patterns = ["*.m3u8"] },
        new("XSPF playlist") { Patterns = ["*.xspf"] }
    ];

    private static readonly FilePickerFileType SupportLogFiles = new("ZIP support log")
    {
        Patterns = ["*.zip"]
    };

    /// <summary>
    /// Entries include the leading dot, as Path.GetExtension returns it. The ignore-case comparer
    /// lets "Song.MP3" match ".mp3".
    /// </summary>
    internal static readonly HashSet<string> AudioExtensions = new(
        [".mp3", ".wav", ".wma", ".ogg", ".flac", ".aac", ".m4a"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves to true for move, false for leave and null for cancel. Closing the window by other
    /// means also yields null, the default for bool?, so callers must treat null as "do nothing".
    /// </summary>
    internal static async Task<bool?> ChooseStemStorageMoveAsync(Window owner, StemStorageMovePlan plan)
    {
        var dialog = new Window
        {
            Title = "Move existing stem folders?",
            Width = 650,
            Height = 470,
            MinWidth = 540,
            MinHeight = 420,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var move = new Button { Content = "Move existing folders", Margin = new Thickness(0, 0, 8, 0) };
        var leave = new Button { Content = "Leave existing folders", Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancel" };
        move.Click += (_, _) => dialog.Close(true);
        leave.Click += (_, _) => dialog.Close(false);
        cancel.Click += (_, _) => dialog.Close(null);
        // The fixed height keeps a long folder list scrolling inside itself instead of pushing the
        // explanation and buttons down.
        var folderList = new ListBox
        {
            Name = "StemMoveFolders",
            ItemsSource = plan.FolderNames,
            Height = 110
        };
        var content = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    // Dividing by the double 1_048_576d gives binary megabytes with fractions
                    // kept, e.g. 5_242_880 bytes shows as "5.0 MB". N0 adds thousands separators
                    // to the folder count.
                    Text = $"{plan.FolderCount:N0} track folders • {plan.Bytes / 1_048_576d:N1} MB",
                    FontWeight = FontWeight.Medium
                },
                new TextBlock { Text = $"From: {plan.Source}", TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = $"To: {plan.Destination}", TextWrapping = TextWrapping.Wrap },
                folderList,
                new TextBlock
                {
                    Text = "Move includes stems, recordings and history inside these folders, including folders " +
                        "containing only recordings or history. Close apps editing these folders and pause " +
                        "syncing until the move finishes. Copies are verified before storage changes; existing " +
                        "destination folders are never overwritten. DAW projects linking to the old paths may " +
                        "need relinking. Only listed folders move; unavailable/incomplete folders and legacy " +
                        "caches beside source audio stay where they are.",
                    TextWrapping = TextWrapping.Wrap
                }
            }
        };
        // A WrapPanel lets the three buttons wrap onto a second line when the dialog is near its
        // 540 minimum width.
        var buttons = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 14, 0, 0),
            Children = { move, leave, cancel }
        };
        // Row 1 is Auto-sized, and the ScrollViewer stays in the star-sized row 0. The text
        // scrolls in the leftover space while the buttons stay visible.
        Grid.SetRow(buttons, 1);
        dialog.Content = new Grid
        {
            Margin = new Thickness(20),
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children =
            {
                new ScrollViewer { Content = content },
                buttons
            }
        };
        return await dialog.ShowDialog<bool?>(owner);
    }

    /// <summary>
    /// Runs when the window gains activation.
    /// </summary>
    private void OnWindowActivated()
    {
        // Moves focus into the root content only when nothing has focus or the window itself holds
        // it. A control that already has focus keeps it.
        if (IsActive && (FocusManager?.GetFocusedElement() is null || ReferenceEquals(FocusManager.GetFocusedElement(), this)))
        {
            (Content as Control)?.Focus();
        }
    }

    private void OnWindowClientSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Prefer a clean desktop layout. Only scroll if the window is extremely short.
        if (_centerScroll is { })
        {
            // Example: a 700-pixel-high client area shows the bar when content overflows; an
            // 800-pixel one hides it.
            _centerScroll.VerticalScrollBarVisibility = ClientSize.Height < 760
                ? ScrollBarVisibility.Auto
                : ScrollBarVisibility.Hidden;
        }
    }

    private void OnWindowPositionChanged(object? sender, PixelPointEventArgs e)
    {
        // Skips moves until saved bounds have been restored, so the restore itself does not
        // overwrite stored positions. It also skips moves while the window is maximized or
        // minimized, since those are not normal-state positions.
        if (!_windowBoundsRestored || WindowState != WindowState.Normal)
        {
            return;
        }

        // Each layout keeps its own position, so switching between compact and full mode can
        // return each to where it was last placed.
        if (_compactApplication)
        {
            _compactWindowPosition = e.Point;
        }
        else
        {
            _fullWindowPosition = e.Point;
        }
    }

    private Task OpenUpdateDownloadAsync()
    {
        // Opens the download page through the injected browser delegate. It returns a completed
        // task only to fit an async command signature.
        _openUpdateBrowser(PublicProUpdateDiscovery.DownloadPage);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Draws each transport icon as vector shapes centred in the control's bounds, using fixed
    /// offsets of roughly 7 to 9 units. The icons therefore stay the same size whatever the
    /// control's size.
    /// </summary>
    internal sealed class TransportSymbol : Control
    {
        private readonly TransportSymbolKind kind;

        private static readonly StyledProperty<IBrush?> ForegroundProperty;

        public TransportSymbol(TransportSymbolKind kind)
        {
            this.kind = kind;
        }

        static TransportSymbol()
        {
            // Sharing TextElement.Foreground keeps its inheritance, so a foreground set on an
            // enclosing control colours the icon. AffectsRender redraws the icon when that value
            // changes.
            ForegroundProperty = TextElement.ForegroundProperty.AddOwner<TransportSymbol>();
            AffectsRender<TransportSymbol>(ForegroundProperty);
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
            // White is the fallback when no foreground reaches the control.
            var brush = GetValue(ForegroundProperty) ?? Brushes.White;
            // This shared 1.8-wide stroke is used by the Speed, Volume and Expand icons. Other
            // outlined icons build their own 2-wide pens.
            var pen = new Pen(brush, 1.8);
            switch (kind)
            {
                case TransportSymbolKind.Previous:
                    // Previous: the bar spans X-7 to X-5. The triangle has its tip at X-4 and its
                    // base at X+6, so it points left at the bar.
                    context.FillRectangle(brush, new Rect(center.X - 7, center.Y - 7, 2, 14));
                    DrawTriangle(context, new Point(center.X - 4, center.Y), 10, right: false, brush);
                    break;
                case TransportSymbolKind.Next:
                    context.FillRectangle(brush, new Rect(center.X + 5, center.Y - 7, 2, 14));
                    DrawTriangle(context, new Point(center.X + 4, center.Y), 10, right: true, brush);
                    break;
                case TransportSymbolKind.FastBack:
                    // The tips sit at X-8 and X, with size 7. The first triangle covers X-8 to X-1
                    // and the second X to X+7, so they sit almost edge to edge.
                    DrawTriangle(context, new Point(center.X - 8, center.Y), 7, right: false, brush);
                    DrawTriangle(context, new Point(center.X, center.Y), 7, right: false, brush);
                    break;
                case TransportSymbolKind.FastForward:
                    DrawTriangle(context, new Point(center.X + 8, center.Y), 7, right: true, brush);
                    DrawTriangle(context, new Point(center.X, center.Y), 7, right: true, brush);
                    break;
                case TransportSymbolKind.ReturnStart:
                    context.FillRectangle(brush, new Rect(center.X - 5, center.Y - 7, 2, 14));
                    DrawTriangle(context, new Point(center.X - 3, center.Y), 8, right: false, brush);
                    break;
                case TransportSymbolKind.Record:
                    context.DrawEllipse(brush, null, center, 5.8, 5.8);
                    break;
                case TransportSymbolKind.Stop:
                    context.FillRectangle(brush, new Rect(center.X - 5, center.Y - 5, 10, 10));
                    break;
                case TransportSymbolKind.Play:
                    // The tip at X+5 with size 10 puts the base at X-5, centring the triangle
                    // horizontally.
                    DrawTriangle(context, new Point(center.X + 5, center.Y), 10, right: true, brush);
                    break;
                case TransportSymbolKind.Pause:
                    context.FillRectangle(brush, new Rect(center.X - 6, center.Y - 7, 4, 14));
                    context.FillRectangle(brush, new Rect(center.X + 2, center.Y - 7, 4, 14));
                    break;
                case TransportSymbolKind.Loop:
                    // A ring of radius 7, plus a small filled arrowhead at its upper right that
                    // marks the loop direction.
                    context.DrawEllipse(null, new Pen(brush, 2), center, 7, 7);
                    var loopArrow = new StreamGeometry();
                    using (var arrow = loopArrow.Open())
                    {
                        arrow.BeginFigure(new Point(center.X + 8, center.Y - 7), true);
                        arrow.LineTo(new Point(center.X + 8, center.Y), true);
                        arrow.LineTo(new Point(center.X + 2, center.Y - 1), true);
                        arrow.EndFigure(true);
                    }
                    context.DrawGeometry(brush, null, loopArrow);
                    break;
                case TransportSymbolKind.Speed:
                    context.DrawEllipse(null, pen, center, 7, 7);
                    context.DrawLine(pen, center, new Point(center.X + 4.5, center.Y - 4.5));
                    break;
                case TransportSymbolKind.Pitch:
                    // Draws a note: a stem from the flag top down to the head, a short flag line,
                    // and a filled elliptical head below the centre.
                    context.DrawLine(new Pen(brush, 2.2), new Point(center.X + 4, center.Y - 8), new Point(center.X + 4, center.Y + 4));
                    context.DrawLine(new Pen(brush, 2.2), new Point(center.X + 4, center.Y - 8), new Point(center.X + 9, center.Y - 6));
                    context.DrawEllipse(brush, null, new Point(center.X, center.Y + 6), 4.5, 3.5);
                    break;
                case TransportSymbolKind.Volume:
                    var speaker = new StreamGeometry();
                    using (var ctx = speaker.Open())
                    {
                        ctx.BeginFigure(new Point(center.X - 8, center.Y - 3), true);
                        ctx.LineTo(new Point(center.X - 4, center.Y - 3), true);
                        ctx.LineTo(new Point(center.X + 1, center.Y - 8), true);
                        ctx.LineTo(new Point(center.X + 1, center.Y + 8), true);
                        ctx.LineTo(new Point(center.X - 4, center.Y + 3), true);
                        ctx.LineTo(new Point(center.X - 8, center.Y + 3), true);
                        ctx.EndFigure(true);
                    }
                    context.DrawGeometry(brush, null, speaker);
                    context.DrawLine(pen, new Point(center.X + 5, center.Y - 4), new Point(center.X + 8, center.Y - 1));
                    context.DrawLine(pen, new Point(center.X + 8, center.Y + 1), new Point(center.X + 5, center.Y + 4));
                    break;
                case TransportSymbolKind.Expand:
                    DrawCorner(context, pen, center.X - 7, center.Y - 7, 1, 1);
                    DrawCorner(context, pen, center.X + 7, center.Y - 7, -1, 1);
                    DrawCorner(context, pen, center.X - 7, center.Y + 7, 1, -1);
                    DrawCorner(context, pen, center.X + 7, center.Y + 7, -1, -1);
                    break;
                case TransportSymbolKind.Settings:
                    context.DrawEllipse(null, new Pen(brush, 2), center, 6, 6);
                    context.DrawEllipse(null, new Pen(brush, 2), center, 2, 2);
                    // Eight teeth at 45° steps, from radius 7 to 9. The ring has radius 6 and a
                    // pen width of 2, so its outer edge reaches 7 and the teeth start exactly
                    // there.
                    for (var i = 0; i < 8; i++)
                    {
                        var radians = i * Math.PI / 4;
                        context.DrawLine(
                            new Pen(brush, 2),
                            new Point(center.X + Math.Cos(radians) * 7, center.Y + Math.Sin(radians) * 7),
                            new Point(center.X + Math.Cos(radians) * 9, center.Y + Math.Sin(radians) * 9));
                    }

                    break;
            }
        }

        /// <summary>
        /// The base lies `size` behind the tip, opposite the pointing direction, with half-height
        /// 0.65 × size. Example: size 10 pointing right from tip (20,10) gives base corners
        /// (10,3.5) and (10,16.5).
        /// </summary>
        private static void DrawTriangle(DrawingContext context, Point tip, double size, bool right, IBrush brush)
        {
            var direction = right ? 1 : -1;
            var geometry = new StreamGeometry();
            using (var figure = geometry.Open())
            {
                figure.BeginFigure(tip, true);
                figure.LineTo(new Point(tip.X - direction * size, tip.Y - size * 0.65), true);
                figure.LineTo(new Point(tip.X - direction * size, tip.Y + size * 0.65), true);
                figure.EndFigure(true);
                context.DrawGeometry(brush, null, geometry);
            }
        }

        /// <summary>
        /// Draws two 5-unit strokes from (x,y); the signs choose the directions. For example, (1,1)
        /// at the top-left corner draws right and down, forming an L bracket.
        /// </summary>
        private static void DrawCorner(DrawingContext context, Pen pen, double x, double y, int horizontal, int vertical)
        {
            context.DrawLine(pen, new Point(x, y), new Point(x + horizontal * 5, y));
            context.DrawLine(pen, new Point(x, y), new Point(x, y + vertical * 5));
        }
    }

    /// <summary>
    /// An immutable record that compares by its five components, with Directory allowed to be null.
    /// </summary>
    private sealed record RecordingRevision(
        Guid Id,
        string SourcePath,
        string? Directory,
        string Description,
        DesktopTrackState State);

    /// <summary>
    /// One instance per stem. It keeps references to the stem's widgets next to mutable state that
    /// nothing here ties to the Mute and Solo buttons.
    /// </summary>
    private sealed class StemControls
    {
        public StemControls(
            string name,
            Control container,
            Border selectionBorder,
            TextBlock label,
            StemWaveformView waveform,
            ParitySlider volume,
            ParitySlider pan,
            Button mute,
            Button solo)
        {
            Name = name;
            Container = container;
            SelectionBorder = selectionBorder;
            Label = label;
            Waveform = waveform;
            Volume = volume;
            Pan = pan;
            Mute = mute;
            Solo = solo;
            // Starts at 1 instead of the double default of 0, so a stem whose gain was never set
            // does not hold a zero value.
            NormalizationGain = 1;
        }

        public string Name { get; }

        public Control Container { get; }

        public Border SelectionBorder { get; }

        public TextBlock Label { get; }

        public StemWaveformView Waveform { get; }

        public ParitySlider Volume { get; }

        public ParitySlider Pan { get; }

        public Button Mute { get; }

        public Button Solo { get; }

        /// <summary>
        /// Settable and null until assigned, unlike the widget references, which are fixed at
        /// construction.
        /// </summary>
        public string? SourcePath { get; set; }

        /// <summary>
        /// Plain flags; changing them does not update the Mute or Solo button visuals by itself.
        /// </summary>
        public bool Muted { get; set; }

        public bool Soloed { get; set; }

        public bool NormalizationEnabled { get; set; }

        public double NormalizationGain { get; set; }
    }
}
