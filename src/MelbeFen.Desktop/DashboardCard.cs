/*
 * A card that the user can drag, resize, collapse and hide, placed by Canvas coordinates and
 * working in one of two modes. With no ContainerHost it moves itself on its parent canvas and
 * fires LayoutChanging while the pointer moves. On release it snaps to a 10-unit grid, rolls back
 * if it overlaps another visible card, then fires LayoutChanged. With a ContainerHost, pointer
 * gestures go to the host's drag and resize methods instead. Snapshot and Apply turn the card's
 * geometry and visibility into DashboardCardState and back.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using MelbeFen.Pro.Features;
using System;
using System.Linq;

namespace MelbeFen.Desktop;

public sealed class DashboardCard : Border
{
    /// <summary>
    /// Serves as both the snap step and the title font size.
    /// </summary>
    private const double GridSize = 10;
    private readonly Border _header;
    private readonly Border _dragSurface;
    private readonly Grid _body;
    private readonly Border _resize;
    private readonly Button _collapseButton;
    private readonly Button _hideButton;
    /// <summary>
    /// Pointer position and card geometry recorded when a drag or resize starts; moves are measured
    /// from them, and a rejected drop is restored to them.
    /// </summary>
    private Point _pointerStart;
    private double _leftStart;
    private double _topStart;
    private double _widthStart;
    private double _heightStart;
    /// <summary>
    /// Height to restore on expand; collapsing and Apply keep it at least 54.
    /// </summary>
    private double _expandedHeight;
    private bool _dragging;
    private bool _resizing;
    private bool _collapsed;

    public string Key { get; }
    internal ContainerDashboard? ContainerHost { get; set; }
    /// <summary>
    /// Shows or hides the edit controls; the tooltip reflects that MoveResize passes only a height
    /// to the host.
    /// </summary>
    internal void SetContainerEditing(bool editing)
    {
        _resize.IsVisible = editing;
        _collapseButton.IsVisible = editing;
        _hideButton.IsVisible = editing;
        _dragSurface.Cursor = new Cursor(editing ? StandardCursorType.SizeAll : StandardCursorType.Arrow);
        ToolTip.SetTip(_resize, "Resize card height; container size stays unchanged.");
    }
    public bool IsCollapsed => _collapsed;
    public event EventHandler? LayoutChanging;
    public event EventHandler? LayoutChanged;

    /// <summary>
    /// Bounds are taken as given, not snapped. MinHeight 22 matches the header, so a collapsed card
    /// still fits.
    /// </summary>
    public DashboardCard(string key, string title, Control content, Rect bounds)
    {
        Key = key;
        Width = bounds.Width;
        Height = bounds.Height;
        _expandedHeight = bounds.Height;
        MinWidth = 90;
        MinHeight = 22;
        Canvas.SetLeft(this, bounds.X);
        Canvas.SetTop(this, bounds.Y);
        Classes.Add("dashboardCard");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(6);
        ClipToBounds = true;

        _dragSurface = new Border
        {
            Padding = new Thickness(7, 2),
            Cursor = new Cursor(StandardCursorType.SizeAll),
            Child = new TextBlock { Text = title, FontSize = GridSize, FontWeight = FontWeight.SemiBold, Classes = { "subtle" } }
        };
        _collapseButton = HeaderButton("−", "Collapse card");
        _hideButton = HeaderButton("×", "Hide card");
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
        };
        headerGrid.Children.Add(_dragSurface);
        Grid.SetColumn(_collapseButton, 1);
        headerGrid.Children.Add(_collapseButton);
        Grid.SetColumn(_hideButton, 2);
        headerGrid.Children.Add(_hideButton);
        _header = new Border { Height = 22, Child = headerGrid };
        _header.Classes.Add("dashboardHeader");
        _resize = new Border
        {
            Background = Brushes.Transparent,
            Width = 14,
            Height = 14,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Cursor = new Cursor(StandardCursorType.BottomRightCorner),
            Child = new TextBlock { Text = "◢", FontSize = 9, Classes = { "subtle" } }
        };
        // The first row matches the 22-unit header height, so setting Height to 22 on collapse
        // leaves only the header showing.
        var grid = new Grid { RowDefinitions = new RowDefinitions("22,*") };
        grid.Children.Add(_header);
        _body = new Grid { Margin = new Thickness(4) };
        _body.Children.Add(content);
        _body.Children.Add(_resize);
        Grid.SetRow(_body, 1);
        grid.Children.Add(_body);
        Child = grid;

        // Handlers sit on the whole header, so presses on the header buttons reach BeginDrag too,
        // which filters them out.
        _header.PointerPressed += BeginDrag;
        _header.PointerMoved += MoveDrag;
        _header.PointerReleased += EndPointer;
        // Only acts while a drag is still flagged; EndPointer clears the flag before releasing
        // capture, so a normal release does not also reach this cancel path.
        _header.PointerCaptureLost += (_, _) =>
        {
            if (!_dragging) return;
            _dragging = false;
            ContainerHost?.EndCardDrag(true);
        };
        _resize.PointerPressed += BeginResize;
        _resize.PointerMoved += MoveResize;
        _resize.PointerReleased += EndPointer;
        _collapseButton.Click += (_, _) => SetCollapsed(!_collapsed);
        // Hiding only clears IsVisible; Apply with Visible true is what shows the card again here.
        _hideButton.Click += (_, _) => { IsVisible = false; LayoutChanged?.Invoke(this, EventArgs.Empty); };
    }

    /// <summary>
    /// While collapsed, the stored expanded height is reported, so restoring a snapshot does not
    /// reopen the card at the 22-unit header height.
    /// </summary>
    public DashboardCardState Snapshot() => new(Key, Canvas.GetLeft(this), Canvas.GetTop(this), Width, _collapsed ? _expandedHeight : Height, IsVisible, _collapsed);
    /// <summary>
    /// Height is set to the expanded value before SetCollapsed, so collapsing from here saves that
    /// height; notify is false, so applying fires no LayoutChanged.
    /// </summary>
    public void Apply(DashboardCardState state)
    {
        Canvas.SetLeft(this, Math.Max(0, state.X));
        Canvas.SetTop(this, Math.Max(0, state.Y));
        Width = Math.Max(MinWidth, state.Width);
        _expandedHeight = Math.Max(54, state.Height);
        Height = _expandedHeight;
        IsVisible = state.Visible;
        SetCollapsed(state.Collapsed, false);
    }
    /// <summary>
    /// Does nothing if the state already matches.
    /// </summary>
    internal void SetCollapsed(bool collapsed, bool notify = true)
    {
        if (_collapsed == collapsed) return;
        if (collapsed)
        {
            _expandedHeight = Math.Max(54, Height);
            Height = 22;
        }
        else
        {
            Height = _expandedHeight;
            // On a free canvas, if the restored height would overlap a visible card, the card goes
            // back to 22 and returns early: it stays collapsed and sends no notification.
            if (ContainerHost is null && OverlapsVisibleCard())
            {
                Height = 22;
                return;
            }
        }
        _collapsed = collapsed;
        _body.IsVisible = !collapsed;
        _collapseButton.Content = collapsed ? "□" : "−";
        ToolTip.SetTip(_collapseButton, collapsed ? "Expand card" : "Collapse card");
        if (notify) LayoutChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Ignored inside a container that is not editing, for presses on header buttons, so their
    /// clicks start no drag, and for any button but the left one.
    /// </summary>
    private void BeginDrag(object? sender, PointerPressedEventArgs args)
    {
        var source = args.Source as Visual;
        if (ContainerHost is { IsEditing: false }) return;
        if (source is not null && source.GetSelfAndVisualAncestors().OfType<Button>().Any()) return;
        if (!args.GetCurrentPoint(_dragSurface).Properties.IsLeftButtonPressed) return;
        // Positions are taken relative to the parent, so the offset stays in canvas coordinates
        // while the card itself moves.
        _dragging = true; _pointerStart = args.GetPosition(Parent as Control); _leftStart = Canvas.GetLeft(this); _topStart = Canvas.GetTop(this);
        _widthStart = Width; _heightStart = Height;
        ContainerHost?.BeginCardDrag(this);
        // Capture keeps moves and the release going to the header even when the pointer leaves it.
        args.Pointer.Capture(_header); args.Handled = true;
    }
    private void MoveDrag(object? sender, PointerEventArgs args)
    {
        if (!_dragging) return;
        if (ContainerHost is { } host) { host.MoveCardDrag(args.GetPosition(host)); return; }
        // Example: left 100, top 200, pointer from (50,50) to (80,40) gives MoveTo(130,190).
        var p = args.GetPosition(Parent as Control); MoveTo(_leftStart + p.X - _pointerStart.X, _topStart + p.Y - _pointerStart.Y);
    }
    private void BeginResize(object? sender, PointerPressedEventArgs args)
    {
        // Collapsed cards cannot be resized.
        if (_collapsed) return;
        if (!args.GetCurrentPoint(_resize).Properties.IsLeftButtonPressed) return;
        _resizing = true; _pointerStart = args.GetPosition(Parent as Control); _leftStart = Canvas.GetLeft(this); _topStart = Canvas.GetTop(this);
        _widthStart = Width; _heightStart = Height; args.Pointer.Capture(_resize);
    }
    private void MoveResize(object? sender, PointerEventArgs args)
    {
        if (!_resizing) return;
        var p = args.GetPosition(Parent as Control);
        // A hosted card sends only its proposed height; the host applies it.
        if (ContainerHost is { } host) { host.ResizeCard(this, _heightStart + p.Y - _pointerStart.Y); return; }
        Width = Math.Max(MinWidth, _widthStart + p.X - _pointerStart.X);
        // Example: start height 100 with the pointer 70 units higher gives 30, clamped to 54.
        Height = Math.Max(54, _heightStart + p.Y - _pointerStart.Y);
        LayoutChanging?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Clamps negative coordinates to 0 and reports only LayoutChanging; the final LayoutChanged
    /// comes from EndPointer.
    /// </summary>
    internal void MoveTo(double left, double top)
    {
        Canvas.SetLeft(this, Math.Max(0, left));
        Canvas.SetTop(this, Math.Max(0, top));
        LayoutChanging?.Invoke(this, EventArgs.Empty);
    }
    private void EndPointer(object? sender, PointerReleasedEventArgs args)
    {
        if (!_dragging && !_resizing) return;
        if (ContainerHost is { } host)
        {
            // Flags are cleared before any host call and before releasing capture, so the
            // capture-lost handler finds no drag and does not call EndCardDrag(true).
            var wasDragging = _dragging;
            _dragging = _resizing = false;
            if (wasDragging)
            {
                host.MoveCardDrag(args.GetPosition(host));
                host.EndCardDrag(false);
            }
            host.CardChanged(this);
            args.Pointer.Capture(null);
            return;
        }
        // On a free canvas, position and size snap to the grid. A collapsed card keeps a minimum
        // height of 22, an expanded one 54.
        Canvas.SetLeft(this, Snap(Canvas.GetLeft(this)));
        Canvas.SetTop(this, Snap(Canvas.GetTop(this)));
        Width = Math.Max(MinWidth, Snap(Width));
        Height = Math.Max(_collapsed ? 22 : 54, Snap(Height));
        // Overlap restores the geometry recorded at gesture start; LayoutChanged still fires
        // afterwards.
        if (OverlapsVisibleCard())
        {
            Canvas.SetLeft(this, _leftStart); Canvas.SetTop(this, _topStart);
            Width = _widthStart > 0 ? _widthStart : Width;
            Height = _heightStart > 0 ? _heightStart : Height;
        }
        _dragging = _resizing = false;
        args.Pointer.Capture(null);
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Math.Round rounds halves to even by default: Snap(37) is 40, Snap(34) is 30, Snap(45) is 40.
    /// </summary>
    private static double Snap(double value) => Math.Round(value / GridSize) * GridSize;

    private static Button HeaderButton(string content, string toolTip)
    {
        var button = new Button
        {
            Content = content,
            Width = 20,
            Height = 18,
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            FontSize = 11,
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent
        };
        ToolTip.SetTip(button, toolTip);
        return button;
    }

    /// <summary>
    /// Compares only against visible sibling cards on the same Canvas; a card with no Canvas parent
    /// never overlaps.
    /// </summary>
    private bool OverlapsVisibleCard()
    {
        if (Parent is not Canvas canvas) return false;
        var left = Canvas.GetLeft(this);
        var top = Canvas.GetTop(this);
        foreach (var card in canvas.Children.OfType<DashboardCard>().Where(card => card != this && card.IsVisible))
        {
            var otherLeft = Canvas.GetLeft(card);
            var otherTop = Canvas.GetTop(card);
            // Strict comparisons mean touching edges do not count: left 0 width 100 against left
            // 100 gives 100 > 100 false.
            if (left < otherLeft + card.Width && left + Width > otherLeft &&
                top < otherTop + card.Height && top + Height > otherTop)
                return true;
        }
        return false;
    }
}
