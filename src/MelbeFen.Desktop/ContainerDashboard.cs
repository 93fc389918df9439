/*
 * Lays out dashboard cards inside a tree of containers and lets the user edit that tree with the
 * pointer. Document holds the tree. Rebuild recreates the child controls from it: leaf surfaces,
 * split dividers, resize edges, scrollbars and the overlay. ArrangeOverride places them either by
 * recursively dividing Main and Footer or, in freeform mode, from each leaf's stored offset and
 * size. Pointer drags edit a copy of Document, run the arrange pass on it with _previewOnly set so
 * only the bounds dictionaries fill, show the result on the overlay, and swap the copy in on
 * release unless leaves overlap. Rebuild and Changed save the document to _path, and named views
 * go to a separate JSON file beside it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

public sealed partial class ContainerDashboard : global::Avalonia.Controls.Panel
{
    /// <summary>
    /// Spacing between sibling containers and between stacked cards; the split divider bars are
    /// also exactly this wide.
    /// </summary>
    private const double Gap = 10;
    /// <summary>
    /// Height of the header strip shown in edit mode; InitializeContainerSizes adds it to default
    /// leaf heights in every mode.
    /// </summary>
    private const double LabelHeight = 30;
    /// <summary>
    /// All cards keyed by card key; every one is added as a child on each build, whichever
    /// container lists it.
    /// </summary>
    private readonly IReadOnlyDictionary<string, DashboardCard> _cards;
    private readonly string _path;
    /// <summary>
    /// Per-pass geometry: _leafBounds and _cardBounds are refilled by each arrange pass, _surfaces
    /// and _edges hold one surface and eight edge handles per leaf, and each divider entry stores
    /// the index of the child to its left.
    /// </summary>
    private readonly Dictionary<string, Rect> _leafBounds = new(); private readonly Dictionary<string, Rect> _cardBounds = new(); private readonly Dictionary<string, Border> _surfaces = new(); private readonly List<(Border Bar, DashboardContainer Parent, int Index)> _dividers = new(); private readonly List<(Border Border, string Id, int X, int Y)> _edges = new();
    private readonly Border _dropPreview;
    /// <summary>
    /// Card-drag state (_dragged, _dropTarget, _dropIndex) lives only between BeginCardDrag and
    /// EndCardDrag; _building mutes CardChanged while BuildChildren pushes document state into the
    /// cards.
    /// </summary>
    private DashboardCard? _dragged; private DashboardContainer? _dropTarget; private int _dropIndex; private bool _building, _editing; private string? _selectedId;
    /// <summary>
    /// Bounds of every arranged container, splits included, used for selection hit tests, snapping
    /// and drag start positions.
    /// </summary>
    private readonly Dictionary<string, Rect> _nodeBounds = new();
    /// <summary>
    /// Last pointer position of a card drag; it becomes the top-left corner of a container created
    /// on drop.
    /// </summary>
    private Point _cardDropPoint;
    private readonly LayoutEditOverlay _editOverlay;
    private readonly TextBlock _previewStatus;
    private readonly Dictionary<string, ScrollBar> _scrollbars = new();
    /// <summary>
    /// Scroll positions are kept per leaf id and survive rebuilds, because BuildChildren clears
    /// _scrollbars but never this dictionary.
    /// </summary>
    private readonly Dictionary<string, double> _scrollOffsets = new();
    /// <summary>
    /// Layout under preview during a drag; null whenever no preview is shown.
    /// </summary>
    private ContainerLayout? _candidate;
    private bool _previewBlocked;
    /// <summary>
    /// Pointer captured by the active drag, released again by CancelPreview.
    /// </summary>
    private IPointer? _editPointer;
    /// <summary>
    /// While set, arrange passes only compute bounds: no control is arranged and leaves are not
    /// pushed down out of overlaps.
    /// </summary>
    private bool _previewOnly;
    /// <summary>
    /// Container bounds from the most recent preview pass, exposed through PreviewBoundsFor.
    /// </summary>
    private Dictionary<string, Rect> _previewNodeBounds = new();
    /// <summary>
    /// Container and gesture kind chosen by ArmContainer, consumed by drag bindings created with
    /// armed set.
    /// </summary>
    private string? _armedContainer;
    private bool _armedMove;
    private const double NewContainerWidth = 195;
    private const double NewContainerHeight = 148;
    /// <summary>
    /// ImportLegacy does nothing unless this is set, and clears it after its single run.
    /// </summary>
    private bool _needsLegacyImport;
    /// <summary>
    /// Saved views by name, each value a serialized layout.
    /// </summary>
    private readonly Dictionary<string, string> _views = new();
    /// <summary>
    /// Replaced rather than edited by commits, view restores and legacy import; SetPreview swaps it
    /// out briefly and always restores it.
    /// </summary>
    public ContainerLayout Document { get; private set; }
    public event EventHandler? ContainersChanged;
    public bool IsEditing => _editing;
    /// <summary>
    /// Cancels any preview first so a stale candidate can't be committed later. Entering edit mode
    /// converts the layout to freeform before the rebuild, using the bounds of the last arrange;
    /// leaving edit mode keeps freeform on.
    /// </summary>
    public void SetEditing(bool editing)
    {
        CancelPreview();
        ClearEditorMenu();
        if (editing) EnableFreeform();
        _editing = editing;
        Rebuild();
    }
    private void ClearEditorMenu()
    {
        ContextMenu?.Close(); ContextMenu = null;
    }
    /// <summary>
    /// Edit-mode toolbar; the zoom buttons only set EditorZoom and raise ContainersChanged, and the
    /// status text is the shared _previewStatus block.
    /// </summary>
    public Control BuildToolbar()
    {
        var bar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
        bar.Children.Add(new TextBlock()
        {
            Text = "Edit layout - Drag container strip or card title; right-click for options.",
            VerticalAlignment = VerticalAlignment.Center
        });
        var add = new Button { Content = "Add container", Margin = new Thickness(3, 0) }; add.Click += (_, _) => AddContainer(); bar.Children.Add(add);
        // Each factor is shown as a whole percent through the P0 format, so .75 reads as 75
        // percent.
        foreach (var factor in new[] { .5, .6, .75, 1d, 1.25 })
        {
            var btn = new Button { Content = $"{factor:P0}", Margin = new Thickness(2, 0) };
            btn.Click += (_, _) => SetEditorZoom(factor); bar.Children.Add(btn);
        }
        var done = new Button { Content = "Done", Margin = new Thickness(3, 0) };
        done.Click += (_, _) => SetEditing(false); bar.Children.Add(done);
        bar.Children.Add(_previewStatus);
        return bar;
    }
    /// <summary>
    /// Outside edit mode an empty menu is returned. Each click handler checks _editing again
    /// because the menu can still be open after editing ends.
    /// </summary>
    internal ContextMenu MenuFor(DashboardContainer node)
    {
        var menu = new ContextMenu();
        if (!_editing) return menu;
        // Removal is offered only for containers other than Main and Footer whose whole subtree
        // holds no cards.
        var remove = new MenuItem
        {
            Header = "Remove container",
            IsEnabled = node != Document.Main && node != Document.Footer
            && !Descendants(node).Any(c => c.Cards.Count > 0)
        };
        if (!remove.IsEnabled) ToolTip.SetTip(remove, "Move all cards out before removing this container.");
        // The document is rebuilt only when RemoveEmpty reports that it removed something.
        remove.Click += (_, _) => { if (_editing && Document.RemoveEmpty(node.Id)) { _selectedId = null; Rebuild(); } };
        // Each option is (label, FillWidth, FillHeight); the option whose pair matches the node is
        // checked, with a null FillWidth read as false.
        var fill = new MenuItem { Header = "Auto-resize" }; fill.ItemsSource = new[] { ("Off",false,false), ("Horizontal",true,false), ("Vertical",false,true), ("Diagonal",true,true) }.Select(option => {
            var item = new MenuItem { Header = option.Item1, ToggleType = MenuItemToggleType.CheckBox, IsChecked = node.FillWidth.GetValueOrDefault() == option.Item2 && node.FillHeight == option.Item3 };
            item.Click += (_, _) => { if (!_editing) return; node.FillWidth = option.Item2; node.FillHeight = option.Item3; Rebuild(); }; return item;
        }).ToArray();
        var arrange = new MenuItem { Header = "Arrange cards" }; arrange.ItemsSource = new[] { ("Vertically",false), ("Horizontally",true) }.Select(option => {
            var item = new MenuItem { Header = option.Item1, ToggleType = MenuItemToggleType.CheckBox, IsChecked = node.HorizontalCards == option.Item2 };
            item.Click += (_, _) => { if (!_editing) return; node.HorizontalCards = option.Item2; Rebuild(); }; return item;
        }).ToArray();
        // Lists every card key, even cards already placed elsewhere; picking one unhides it,
        // expands it and appends it to this container.
        var add = new MenuItem { Header = "Add card" }; add.ItemsSource = _cards.Keys.Select(key => { var item = new MenuItem { Header = CardTitle(key) }; item.Click += (_, _) => {
            if (!_editing) return;
            Document.Hidden.Remove(key); Document.Collapsed.Remove(key);
            Document.Move(key, node.Id, node.Cards.Count); Rebuild(); }; return item; }).ToArray();
        menu.ItemsSource = new object[] { fill, arrange, add, new Separator(), remove }; return menu;
    }
    /// <summary>
    /// Pre-order walk that yields the node itself first, then every descendant.
    /// </summary>
    private static IEnumerable<DashboardContainer> Descendants(DashboardContainer node) => new[] { node }.Concat(node.Children.SelectMany(Descendants));
    /// <summary>
    /// When containers overlap at the point, the one with the smallest area wins, so a nested leaf
    /// beats its parent. A right-click on empty space opens an empty editor menu. A right-click on
    /// a card opens that card's menu instead of the container's.
    /// </summary>
    private void SelectAt(Point point, bool contextMenu)
    {
        var match = Document.Containers().Where(c => _nodeBounds.TryGetValue(c.Id, out var r) && r.Contains(point))
            .OrderBy(c => BoundsFor(c).Width * BoundsFor(c).Height).FirstOrDefault();
        if (match == null)
        {
            if (contextMenu) OpenEditorMenu(new ContextMenu(), point, true); return;
        }
        _selectedId = match.Id;
        UpdateContainerLayers();
        foreach (var surface in _surfaces)
            surface.Value.BorderBrush = surface.Key == _selectedId ? Brushes.DodgerBlue : Brushes.SlateGray;
        if (contextMenu)
        {
            var card = match.Cards.FirstOrDefault(k => _cardBounds.TryGetValue(k, out var r) && r.Contains(point));
            OpenEditorMenu(card == null ? MenuFor(match) : CardMenu(card, match), point, false);
        }
    }
    /// <summary>
    /// Recreates every child control from Document. Each leaf gets a surface and a hidden
    /// scrollbar. Splits get dividers only outside freeform. Then come all cards, the drop preview,
    /// the scrollbars, eight edge handles per leaf and finally the overlay. Stacking is set
    /// explicitly afterwards by UpdateContainerLayers.
    /// </summary>
    private void BuildChildren()
    {
        _building = true; Children.Clear(); _surfaces.Clear(); _dividers.Clear(); _scrollbars.Clear(); _edges.Clear();
        foreach (var node in Document.Containers())
        {
            if (node.Children.Count == 0)
            {
                var surface = new Border
                {
                    BorderBrush = node.Id == _selectedId ? Brushes.DodgerBlue : Brushes.SlateGray,
                    BorderThickness = new Thickness(_editing ? 1 : 0),
                    Background = new SolidColorBrush(Color.FromArgb(18, 128, 160, 190)),
                    Child = BuildContainerHeader(node)
                };
                _surfaces[node.Id] = surface;
                Children.Add(surface);
                // Hidden until ArrangeLeaf finds card content taller than the leaf; a remembered
                // offset is restored right away.
                var bar = new ScrollBar { Orientation = Orientation.Vertical, Minimum = 0, IsVisible = false };
                if (_scrollOffsets.TryGetValue(node.Id, out var offset)) bar.Value = offset;
                // Storing the value and re-arranging is what moves the cards when the scrollbar is
                // dragged.
                bar.ValueChanged += (_, _) => { _scrollOffsets[node.Id] = bar.Value; InvalidateArrange(); };
                _scrollbars[node.Id] = bar;
            }
            // A split with n children gets n - 1 dividers, one between each adjacent pair.
            if (!Document.Freeform && node.Kind == DashboardContainerKind.Split)
                for (var i = 0; i < node.Children.Count - 1; i++) AddDivider(node, i);
        }
        foreach (var card in _cards.Values) { card.ContainerHost = this;
            // Cards get their hidden and collapsed state from the document here; _building keeps
            // the resulting callbacks from writing it back.
            card.SetContainerEditing(_editing); card.IsVisible = !Document.Hidden.Contains(card.Key); card.SetCollapsed(Document.Collapsed.Contains(card.Key), false); Children.Add(card); }
        Children.Add(_dropPreview);
        foreach (var scrollbar in _scrollbars.Values) Children.Add(scrollbar);
        // The pairs are edge directions: x and y of -1, 0 or 1 pick left/right and top/bottom, (0,
        // ±1) are the top and bottom edges, (±1, 0) the sides and the rest corners. Corners where
        // x equals y share one diagonal cursor and the other two corners share the opposite one.
        foreach (var node in Document.Containers().Where(n => n.Children.Count == 0))
            foreach (var (x, y) in new[] { (-1,0),(1,0),(0,-1),(0,1),(-1,-1),(1,-1),(-1,1),(1,1) })
            {
                var edge = new Border { Background = Brushes.Transparent, IsVisible = _editing, IsHitTestVisible = _editing, Tag = $"container-edge:{node.Id}:{x}:{y}",
                    Cursor = new Cursor(x == 0 ? StandardCursorType.SizeNorthSouth : y == 0 ? StandardCursorType.SizeWestEast : x == y ? StandardCursorType.BottomRightCorner : StandardCursorType.BottomLeftCorner) };
                BindPreviewDrag(edge, node.Id, false, edgeX: x, edgeY: y); _edges.Add((edge,node.Id,x,y)); Children.Add(edge);
            }
        _editOverlay.IsVisible = _editing;
        Children.Add(_editOverlay);
        UpdateContainerLayers();
        _building = false;
    }

    /// <summary>
    /// The selected container is raised above the rest: its surface to 10, its cards to 11, its
    /// edges and scrollbar to 12, against 0, 1 and 2 for the others. The overlay and drop preview
    /// stay above everything.
    /// </summary>
    private void UpdateContainerLayers()
    {
        foreach (var surface in _surfaces) surface.Value.ZIndex = surface.Key == _selectedId ? 10 : 0;
        foreach (var entry in _cards)
            entry.Value.ZIndex = Document.Containers().Any(n => n.Id == _selectedId && n.Cards.Contains(entry.Key)) ? 11 : 1;
        foreach (var edge in _edges) edge.Border.ZIndex = edge.Id == _selectedId ? 12 : 2;
        foreach (var bar in _scrollbars) bar.Value.ZIndex = bar.Key == _selectedId ? 12 : 2;
        _editOverlay.ZIndex = 100;
        _dropPreview.ZIndex = 101;
    }
    private void AddDivider(DashboardContainer parent, int index)
    {
        // Dividers are drawn and hit-testable only in edit mode; in view mode they are invisible
        // spacers.
        var bar = new Border { Background = _editing ? Brushes.SlateGray : Brushes.Transparent, IsHitTestVisible = _editing, Cursor = new Cursor(StandardCursorType.SizeWestEast) };
        BindPreviewDrag(bar, parent.Id, false, dividerIndex: index);
        _dividers.Add((bar, parent, index)); Children.Add(bar);
    }

    /// <summary>
    /// Cards start at the container's top in view mode, because the header takes space only while
    /// editing.
    /// </summary>
    private double HeaderHeight => _editing ? LabelHeight : 0;
    private double GripHeight => 0;
    internal Rect BoundsFor(DashboardContainer node) => _nodeBounds.GetValueOrDefault(node.Id);
    internal Border SurfaceFor(DashboardContainer node) => _surfaces[node.Id];
    /// <summary>
    /// A node that fills its width (FillWidth true, or null on a non-split node) needs only its
    /// content width; otherwise its stored Width also counts. Example: content 180 and stored Width
    /// 400 give 400.
    /// </summary>
    private double MinimumWidth(DashboardContainer node)
    {
        var content = ContentMinimumWidth(node);
        return node.FillWidth ?? node.Kind != DashboardContainerKind.Split ? content : Math.Max(content, node.Width);
    }
    /// <summary>
    /// A leaf needs the widest minimum among all its cards, hidden ones included, and at least 180;
    /// transport needs 1100 when horizontal with no nudge card, otherwise 650. A split needs the
    /// sum of its children plus gaps, so leaves of 180 and 650 give 840; a stack needs its widest
    /// child.
    /// </summary>
    private double ContentMinimumWidth(DashboardContainer node)
        => node.Children.Count == 0
            ? Math.Max(180, node.Cards.Select(k => k switch { "transport" => Document.HorizontalTransport && !_cards.ContainsKey("nudge") ? 1100 : 650, "nudge" => 340, "multitrack" => 600, "track" => 500, "waveform" => 500, _ => 180 }).DefaultIfEmpty(180).Max())
            : node.Kind == DashboardContainerKind.Split
            ? node.Children.Sum(MinimumWidth) + Gap * (node.Children.Count - 1)
            : node.Children.Max(MinimumWidth);
    /// <summary>
    /// A node that fills its height needs only its content height; otherwise a stored Height larger
    /// than that also counts.
    /// </summary>
    private double MinimumHeight(DashboardContainer node)
    {
        var content = ContentMinimumHeight(node);
        return node.FillHeight ? content : Math.Max(content, node.Height ?? content);
    }
    /// <summary>
    /// Splits lay children side by side, so their height is the tallest child's; other kinds stack
    /// children, so heights add up with a Gap between each. A leaf needs only its header plus 60.
    /// </summary>
    private double ContentMinimumHeight(DashboardContainer node)
        => node.Children.Count == 0
            ? HeaderHeight + 60
            : node.Kind != DashboardContainerKind.Split
            ? node.Children.Sum(MinimumHeight) + Gap * (node.Children.Count - 1)
            : node.Children.Max(MinimumHeight);
    /// <summary>
    /// Freeform uses the stored extent while editing and the responsive minimum when viewing. Tree
    /// mode stacks Main, Gap and Footer, then adds every positive OffsetY, because offsets push
    /// containers down.
    /// </summary>
    internal double MinimumLayoutHeight => Document.Freeform
        ? (_editing ? FreeformExtent.Height : ResponsiveMinimum.Height)
        : MinimumHeight(Document.Main) + MinimumHeight(Document.Footer) + Gap + Document.Containers().Sum(n => Math.Max(0, n.OffsetY));
    internal double MinimumLayoutWidth => Document.Freeform
        ? (_editing ? FreeformExtent.Width : ResponsiveMinimum.Width)
        : Math.Max(MinimumWidth(Document.Main), MinimumWidth(Document.Footer));
    /// <summary>
    /// Smallest height each card key may get; some depend on the document's presentation flags.
    /// </summary>
    private double CardMinimum(string key) => key switch
    {
        "playlist" => Document.DropdownPlaylist ? 130 : 280,
        "track" => 100,
        "waveform" => 150,
        "multitrack" => 300,
        "volume" => Document.HorizontalVolume ? 150 : 260,
        "equalizer" => 270,
        "pan" => 80,
        "transport" => !Document.HorizontalTransport && !_cards.ContainsKey("nudge") ? 140 : 80,
        "nudge" => 80,
        _ => 110
    };

    private bool Visible(string key) => _cards.TryGetValue(key, out var c) && c.IsVisible;
    /// <summary>
    /// Cards the user has resized keep their persisted height, but never less than the key's
    /// minimum.
    /// </summary>
    private double MinimumCardHeight(string key) => Document.SizedCards.Contains(key)
        ? Math.Max(CardMinimum(key), Document.Heights.GetValueOrDefault(key, CardMinimum(key)))
        : CardMinimum(key);
    /// <summary>
    /// A stored Height wins. Otherwise stacks add child heights plus gaps, splits take the tallest
    /// child, and leaves add header, visible card heights (22 when collapsed) and gaps, with the
    /// card part at least 60. Example in edit mode with visible cards of 150 and 260: 30 + 410 + 10
    /// = 450.
    /// </summary>
    private double PreferredHeight(DashboardContainer node)
        => node.Height ?? (node.Children.Count > 0
        ? node.Kind != DashboardContainerKind.Split ? node.Children.Sum(PreferredHeight) + Gap * (node.Children.Count - 1)
        : node.Children.Max(PreferredHeight)
        : HeaderHeight + GripHeight + Math.Max(60, node.Cards.Where(Visible).Sum(k => _cards[k].IsCollapsed ? 22 : Document.Heights.GetValueOrDefault(k, CardMinimum(k))))
            + Gap * Math.Max(0, node.Cards.Count(Visible) - 1));
    /// <summary>
    /// Children are measured without limits because arrangement sets their sizes. The panel asks
    /// for the larger of its required size and the available size, or just the required size when
    /// the available size is infinite.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var requiredWidth = MinimumLayoutWidth;
        var requiredHeight = MinimumLayoutHeight;
        foreach (var child in Children) child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return new Size(double.IsFinite(availableSize.Width) ? Math.Max(requiredWidth, availableSize.Width) : requiredWidth,
            double.IsFinite(availableSize.Height) ? Math.Max(requiredHeight, availableSize.Height) : requiredHeight);
    }
    /// <summary>
    /// Bound dictionaries are rebuilt from scratch on each pass. Freeform places each leaf except
    /// Main and Footer by its own plan; tree mode gives Main whatever height the footer leaves
    /// over.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        _leafBounds.Clear(); _cardBounds.Clear(); _nodeBounds.Clear();
        if (Document.Freeform)
        {
            foreach (var node in Document.Containers().Where(n => n.Children.Count == 0 && n != Document.Footer && n != Document.Main))
            {
                var rect = FreeformBounds(node, finalSize);
                _nodeBounds[node.Id] = rect; ArrangeLeaf(node, rect);
            }
        }
        else
        {
        var footerHeight = MinimumHeight(Document.Footer);
        ArrangeNode(Document.Main, new Rect(0, 0, finalSize.Width, Math.Max(MinimumHeight(Document.Main), finalSize.Height - footerHeight - Gap)));
        // The footer goes under the lowest leaf, not under Main's rectangle, because leaves pushed
        // down to avoid overlap can end up below it.
        var footerTop = _leafBounds.Values.Select(r => r.Bottom).DefaultIfEmpty(0).Max();
        ArrangeNode(Document.Footer, new Rect(0, footerTop + Gap, finalSize.Width, footerHeight));
        }
        // Each divider fills the Gap right of its left child and is as tall as the shorter of the
        // two neighbours.
        foreach (var (bar, parent, idx) in _dividers)
        {
            var left = BoundsFor(parent.Children[idx]);
            if (!_previewOnly) bar.Arrange(new Rect(left.Right, left.Y, Gap, Math.Min(left.Height, BoundsFor(parent.Children[idx + 1]).Height)));
        }
        // The drop preview covers the target leaf, or marks the container that would be created
        // when no leaf is under the pointer.
        if (!_previewOnly && _dropPreview.IsVisible && _dropTarget != null && _leafBounds.TryGetValue(_dropTarget.Id, out var dropRect))
            _dropPreview.Arrange(dropRect);
        else if (!_previewOnly && _dropPreview.IsVisible && _dropTarget == null) _dropPreview.Arrange(NewCardContainerBounds);
        if (!_previewOnly)
        {
            // Handles are 6 px thick, and side handles leave 6 px at each end for the corners.
            // Example: for a 200 by 100 rectangle the top handle is at (Left + 6, Top) and is 188
            // by 6.
            foreach (var edge in _edges)
            {
                var rect = _nodeBounds.GetValueOrDefault(edge.Id);
                edge.Border.Arrange(new Rect(
                    edge.X < 0 ? rect.Left : edge.X > 0 ? rect.Right - 6 : rect.Left + 6,
                    edge.Y < 0 ? rect.Top : edge.Y > 0 ? rect.Bottom - 6 : rect.Top + 6,
                    edge.X == 0 ? Math.Max(0, rect.Width - 12) : 6,
                    edge.Y == 0 ? Math.Max(0, rect.Height - 12) : 6));
            }
            _editOverlay.Arrange(new Rect(finalSize));
        }
        return finalSize;
    }
    /// <summary>
    /// Non-filling nodes are clamped to their stored or minimum size, then shifted by their
    /// offsets. For Dynamic nodes a positive OffsetX takes width away instead of pushing the right
    /// edge out, down to the content minimum.
    /// </summary>
    private void ArrangeNode(DashboardContainer node, Rect rect)
    {
        if (!(node.FillWidth ?? node.Kind != DashboardContainerKind.Split))
            rect = rect.WithWidth(Math.Min(rect.Width, Math.Max(MinimumWidth(node), node.Width)));
        if (!node.FillHeight) rect = rect.WithHeight(Math.Min(rect.Height, Math.Max(MinimumHeight(node), node.Height ?? PreferredHeight(node))));
        rect = new Rect(rect.X + node.OffsetX, rect.Y + node.OffsetY,
            node.Kind == DashboardContainerKind.Dynamic ? Math.Max(ContentMinimumWidth(node), rect.Width - Math.Max(0, node.OffsetX)) : rect.Width,
            rect.Height);
        // Outside preview, a leaf that overlaps an already arranged leaf is moved below the lowest
        // one it overlaps, plus Gap, until it overlaps none. It only ever moves down. Skipping
        // this in preview keeps real overlaps visible, so SetPreview can block them.
        if (!_previewOnly && node.Children.Count == 0)
            while (true)
            {
                var blocking = _leafBounds.Values.Where(other =>
                {
                    var overlap = rect.Intersect(other);
                    return overlap.Width > 0 && overlap.Height > 0;
                }).ToArray();
                if (blocking.Length == 0) break;
                rect = new Rect(rect.X, blocking.Max(r => r.Bottom) + Gap, rect.Width, rect.Height);
            }
        _nodeBounds[node.Id] = rect;
        // Splits share their width using child weights; stacks share their height using preferred
        // heights as weights. Children that don't fill on that axis get a fixed size of at least
        // their minimum.
        if (node.Children.Count > 0)
        {
            var horizontal = node.Kind == DashboardContainerKind.Split;
            var available = (horizontal ? rect.Width : rect.Height) - Gap * (node.Children.Count - 1);
            var mins = node.Children.Select(c => horizontal ? MinimumWidth(c) : MinimumHeight(c)).ToArray();
            var sizes = Allocate(available, mins, node.Children.Select(c => horizontal ? c.Weight : PreferredHeight(c)).ToArray(),
                node.Children.Select(c => horizontal
                    ? ((c.FillWidth ?? c.Kind != DashboardContainerKind.Split) ? null : (double?)Math.Max(MinimumWidth(c), c.Width))
                    : (c.FillHeight ? null : (double?)Math.Max(MinimumHeight(c), c.Height ?? PreferredHeight(c)))).ToArray());
            double cursor = 0;
            for (var i = 0; i < node.Children.Count; i++)
            {
                ArrangeNode(node.Children[i], horizontal ? new Rect(rect.X + cursor, rect.Y, sizes[i], rect.Height) : new Rect(rect.X, rect.Y + cursor, rect.Width, sizes[i]));
                cursor += sizes[i] + Gap;
            }
        }
        else ArrangeLeaf(node, rect);
    }
    /// <summary>
    /// Records the leaf's bounds, then places its visible cards. A vertical stack gets the space
    /// below the header; when the card minimums exceed that space, the content grows past the leaf
    /// and the rest is reached by scrolling.
    /// </summary>
    private void ArrangeLeaf(DashboardContainer node, Rect rect)
    {
        _leafBounds[node.Id] = rect;
        if (!_previewOnly) _surfaces[node.Id].Arrange(rect);
        var cards = node.Cards.Where(Visible).Select(k => _cards[k]).ToArray();
        if (cards.Length == 0) return;
        if (node.HorizontalCards)
        {
            ArrangeHorizontalCards(node, rect, cards); return;
        }
        var available = Math.Max(0, rect.Height - HeaderHeight);
        var stackedMinimum = cards.Sum(c => c.IsCollapsed ? 22 : MinimumCardHeight(c.Key)) + Gap * (cards.Length - 1);
        var contentHeight = Math.Max(available, stackedMinimum);
        // Minimums are 22 for collapsed cards and the card minimum otherwise. Persisted heights
        // act as weights. Collapsed and user-resized cards are fixed, so only the other cards
        // stretch.
        var heights = Allocate(contentHeight - Gap * (cards.Length - 1), cards.Select(c => c.IsCollapsed ? 22 : MinimumCardHeight(c.Key)).ToArray(), cards.Select(c => Document.Heights.GetValueOrDefault(c.Key, CardMinimum(c.Key))).ToArray(),
            cards.Select(c => c.IsCollapsed ? (double?)22 : Document.SizedCards.Contains(c.Key) ? Document.Heights[c.Key] : null).ToArray());
        // Example: 300 available and 450 of content give a scroll range of 150 and a 16 px
        // scrollbar that narrows the cards.
        var maximumScroll = Math.Max(0, contentHeight - available);
        var scrollOffset = Math.Clamp(_scrollOffsets.GetValueOrDefault(node.Id), 0, maximumScroll);
        var scrollbarWidth = maximumScroll > 0 ? 16.0 : 0;
        if (!_previewOnly && _scrollbars.TryGetValue(node.Id, out var scrollbar))
        {
            // The stored offset is clamped to the current range, so it stays valid after the
            // content shrinks.
            scrollbar.IsVisible = maximumScroll > 0; scrollbar.Maximum = maximumScroll; scrollbar.ViewportSize = available; scrollbar.Value = scrollOffset; _scrollOffsets[node.Id] = scrollOffset;
            scrollbar.Arrange(new Rect(rect.Right - 16, rect.Y + HeaderHeight, 16, available));
        }
        // Cards are laid out from just below the header, shifted up by the scroll offset.
        var y = rect.Y + HeaderHeight - scrollOffset;
        for (var i = 0; i < cards.Length; i++)
        {
            var cellRect = new Rect(rect.X + 2, y, Math.Max(0, rect.Width - 4 - scrollbarWidth), heights[i]);
            _cardBounds[cards[i].Key] = cellRect;
            if (!_previewOnly)
            {
                cards[i].Width = cellRect.Width; cards[i].Height = cellRect.Height;
                var visibleTop = Math.Max(cellRect.Y, rect.Y + HeaderHeight);
                var visibleBottom = Math.Min(cellRect.Bottom, rect.Bottom);
                // The clip is in card-local coordinates and keeps only the part between the header
                // bottom and the leaf bottom. Example: a card at Y 90 with the header ending at
                // 100 is clipped from 10 down.
                cards[i].Clip = new RectangleGeometry(new Rect(0, Math.Max(0, visibleTop - cellRect.Y), cellRect.Width, Math.Max(0, visibleBottom - visibleTop)));
                cards[i].Arrange(cellRect);
            }
            y += heights[i] + Gap;
        }
    }
    /// <summary>
    /// Starts every entry at its minimum, then grows fixed entries toward their fixed size out of
    /// what is left. Flexible entries share the rest by weight; any whose share would fall below
    /// its minimum is pinned there and the loop repeats. Example: 300 available, minimums [100,
    /// 50], weights [1, 3]: the first share of 75 is too small, so it gets 100 and the second gets
    /// 200. Totals can exceed available when the minimums do.
    /// </summary>
    internal static double[] Allocate(double available, double[] minimums, double[] weights, double?[] fixedSizes)
    {
        var result = minimums.ToArray();
        var remaining = Math.Max(0, available - result.Sum());
        // Respect persisted fixed heights after minimums.
        for (var i = 0; i < result.Length; i++)
            if (fixedSizes[i] is double fixedHeight)
            {
                var add = Math.Min(remaining, Math.Max(0, fixedHeight - result[i]));
                result[i] += add; remaining -= add;
            }
        var flexible = Enumerable.Range(0, result.Length).Where(i => fixedSizes[i] == null).ToList();
        // What fixed entries took is subtracted from the total, never leaving less than the
        // flexible entries' minimums.
        remaining = Math.Max(flexible.Sum(i => minimums[i]), available - result.Where((_, i) => fixedSizes[i] != null).Sum());
        while (flexible.Count > 0)
        {
            var totalWeight = flexible.Sum(i => weights[i]);
            var below = flexible.Where(i => remaining * weights[i] / totalWeight < minimums[i]).ToArray();
            if (below.Length == 0) { foreach (var i in flexible) result[i] = remaining * weights[i] / totalWeight; break; }
            foreach (var i in below) { result[i] = minimums[i]; remaining -= result[i]; flexible.Remove(i); }
        }
        return result;
    }
    /// <summary>
    /// Sized from the dragged card when there is one: at least 300 wide and at least 180 tall,
    /// header included.
    /// </summary>
    private Rect NewCardContainerBounds
    {
        get
        {
            var x = Math.Max(0, _cardDropPoint.X);
            var y = Math.Max(0, _cardDropPoint.Y);
            var width = Math.Max(300, _dragged?.Bounds.Width ?? 300);
            var height = Math.Max(180, (_dragged?.Bounds.Height ?? 150) + HeaderHeight);
            return new Rect(x, y, width, height);
        }
    }
    internal void BeginCardDrag(DashboardCard card) => _dragged = card;
    /// <summary>
    /// Picks the first leaf in Containers() order that contains the point. The insertion index is
    /// the first card whose center lies beyond the point along the leaf's card axis, else the end;
    /// with card centers at 100 and 300 and the pointer at 200, the index is 1. An orange preview
    /// means a new container here would overlap a leaf.
    /// </summary>
    internal void MoveCardDrag(Point position)
    {
        if (_dragged == null) return;
        _cardDropPoint = position;
        _dropTarget = Document.Containers().FirstOrDefault(c => _leafBounds.TryGetValue(c.Id, out var r) && r.Contains(position));
        _dropIndex = _dropTarget?.Cards.FindIndex(k => _cardBounds.TryGetValue(k, out var r)
            && (_dropTarget.HorizontalCards ? position.X < r.Center.X : position.Y < r.Center.Y)) ?? -1;
        if (_dropIndex < 0) _dropIndex = _dropTarget?.Cards.Count ?? 0;
        _dropPreview.IsVisible = true;
        _dropPreview.BorderBrush = _dropTarget == null && _leafBounds.Values.Any(r => r.Intersects(NewCardContainerBounds))
            ? Brushes.OrangeRed : Brushes.DodgerBlue;
        InvalidateArrange();
    }
    /// <summary>
    /// In freeform, dropping on empty space first creates a container there. When AddContainerAt
    /// refuses, the card stays where it was. A canceled drag still clears the drag state and
    /// rebuilds.
    /// </summary>
    internal void EndCardDrag(bool canceled = false)
    {
        if (!canceled && _dragged != null)
        {
            if (_dropTarget == null && Document.Freeform)
                _dropTarget = AddContainerAt(_cardDropPoint,
                    Math.Max(300, _dragged.Bounds.Width), Math.Max(180, _dragged.Bounds.Height + HeaderHeight));
            if (_dropTarget != null) Document.Move(_dragged.Key, _dropTarget.Id, _dropIndex);
        }
        _dragged = null; _dropTarget = null; _dropPreview.IsVisible = false; Rebuild();
    }
    /// <summary>
    /// The card's new bottom edge snaps to nearby edges of other cards and containers, then the
    /// height is clamped between the card minimum and 3000 and marked as user-sized. Only a
    /// re-measure is requested; the document is written on the next Changed or Rebuild.
    /// </summary>
    internal void ResizeCard(DashboardCard card, double preferredHeight)
    {
        if (!_editing) return;
        InitializeContainerSizes();
        Document.Heights[card.Key] = Math.Clamp(_cardBounds.TryGetValue(card.Key, out var rect)
            ? Align(rect.Top + preferredHeight, false, null, card.Key) - rect.Top
            : preferredHeight, CardMinimum(card.Key), 3000);
        Document.SizedCards.Add(card.Key); _previewStatus.Text = $"Resize card height  {Document.Heights[card.Key]:0} px  Container unchanged"; InvalidateMeasure();
    }
    /// <summary>
    /// Copies the card's visible and collapsed state into the document and saves it; ignored during
    /// builds, when the same state flows the other way.
    /// </summary>
    internal void CardChanged(DashboardCard card)
    {
        if (_building) return;
        if (card.IsVisible) Document.Hidden.Remove(card.Key); else Document.Hidden.Add(card.Key);
        if (card.IsCollapsed) Document.Collapsed.Add(card.Key); else Document.Collapsed.Remove(card.Key);
        Changed();
    }
    /// <summary>
    /// Missing leaf heights are filled before the controls are rebuilt; then the document is saved
    /// and listeners are told the containers changed.
    /// </summary>
    private void Rebuild()
    {
        InitializeContainerSizes();
        BuildChildren(); Changed(); ContainersChanged?.Invoke(this, EventArgs.Empty);
    }
    private void Changed()
    {
        Document.Save(_path); InvalidateMeasure();
    }
    private void ArmContainer(DashboardContainer node, bool move)
    {
        // Marks which container, and whether a move or a resize, the next armed drag will act on.
        _armedContainer = node.Id; _armedMove = move;
        _previewStatus.Text = move
            ? "Drag a destination for the selected container - Esc cancels"
            : "Drag to resize the selected container - Esc cancels";
    }
    /// <summary>
    /// Snapping: collects the left/right (or top/bottom) edges of every container and card outside
    /// the excluded container's subtree and the excluded card. The value jumps to the nearest edge
    /// within 6 px. Example: 203 snaps to an edge at 200 but stays 203 when the nearest edge is at
    /// 190.
    /// </summary>
    private double Align(double value, bool horizontal, string? excluded = null, string? excludedCard = null)
    {
        var node = Document.Containers().FirstOrDefault(n => n.Id == excluded);
        var excludedNodes = node == null ? new HashSet<string>() : Descendants(node).Select(n => n.Id).ToHashSet();
        var excludedCards = node == null ? new HashSet<string>() : Descendants(node).SelectMany(n => n.Cards).ToHashSet();
        if (excludedCard != null) excludedCards.Add(excludedCard);
        var candidates = _nodeBounds.Where(p => !excludedNodes.Contains(p.Key))
            .SelectMany(p => horizontal ? new[] { p.Value.Left, p.Value.Right } : new[] { p.Value.Top, p.Value.Bottom })
            .Concat(_cardBounds.Where(p => !excludedCards.Contains(p.Key))
            .SelectMany(p => horizontal ? new[] { p.Value.Left, p.Value.Right } : new[] { p.Value.Top, p.Value.Bottom }));
        var nearest = candidates.OrderBy(edge => Math.Abs(edge - value)).FirstOrDefault(value);
        return Math.Abs(nearest - value) <= 6 ? nearest : value;
    }
    internal bool PreviewBlocked => _previewBlocked;
    internal bool HasPreview => _candidate != null;
    internal IReadOnlyList<Rect> PreviewRectangles => _editOverlay.Preview;
    internal Rect PreviewBoundsFor(DashboardContainer node) => _previewNodeBounds.GetValueOrDefault(node.Id);
    /// <summary>
    /// In tree mode Dynamic nodes are forced to fill their width. Leaves without a Height get the
    /// header label, their cards' heights (at least 60) and gaps between them, for example 30 + 150
    /// + 260 + 10 = 450.
    /// </summary>
    private void InitializeContainerSizes()
    {
        foreach (var node in Document.Containers())
        {
            if (!Document.Freeform && node.Kind == DashboardContainerKind.Dynamic) node.FillWidth = true;
            if (node.Children.Count == 0)
                node.Height ??= LabelHeight + Math.Max(60, node.Cards.Sum(k => Document.Heights.GetValueOrDefault(k, CardMinimum(k)))) + Gap * Math.Max(0, node.Cards.Count - 1);
        }
    }
    /// <summary>
    /// Header strip that acts as the move handle; it is visible only while editing.
    /// </summary>
    private Control BuildContainerHeader(DashboardContainer node)
    {
        var header = new Border { Height = LabelHeight, Background = Brushes.Transparent,
            IsVisible = _editing,
            VerticalAlignment = VerticalAlignment.Top, Cursor = new Cursor(StandardCursorType.SizeAll) };
        ToolTip.SetTip(header, "Drag container freely; neighboring containers stay in place. Release applies; Esc cancels.");
        BindPreviewDrag(header, node.Id, true);
        return header;
    }
    /// <summary>
    /// One binding serves three gestures: dividerIndex of 0 or more resizes split columns,
    /// moveContainer moves, and nonzero edge directions resize. Press state lives in each control's
    /// closure. Tunnel routing with handledEventsToo lets presses start a drag even when a child
    /// would handle them.
    /// </summary>
    private void BindPreviewDrag(Control control, string id, bool moveContainer, int dividerIndex = -1, bool armed = false,
        int edgeX = 0, int edgeY = 0)
    {
        string? activeId = id; var activeMove = moveContainer; Point start = default; Rect initial = default; var active = false;
        control.AddHandler(InputElement.PointerPressedEvent, (_, e) => {
            if (!_editing || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            // Armed bindings act on whichever container was last armed and do nothing when none
            // is.
            if (armed)
            {
                if (_armedContainer == null) return;
                activeId = _armedContainer; activeMove = _armedMove;
            }
            CancelPreview();
            start = e.GetPosition(this);
            // Start bounds come from the last real arrange, and every move later measures from
            // them.
            initial = BoundsFor(Document.Containers().Single(n => n.Id == activeId));
            _selectedId = activeId;
            UpdateContainerLayers();
            active = true;
            _editPointer = e.Pointer;
            e.Pointer.Capture(control);
            e.Handled = true;
        }, global::Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
        control.PointerMoved += (_, e) => {
            if (!active) return;
            // The 5 px Manhattan threshold keeps plain clicks from producing a preview.
            var delta = e.GetPosition(this) - start;
            if (Math.Abs(delta.X) + Math.Abs(delta.Y) < 5) return;
            // Each move starts again from a fresh copy of Document, so the result depends only on
            // the total delta since the press.
            var candidate = Document.Copy();
            var node = candidate.Containers().Single(n => n.Id == activeId);
            // The two neighbours' combined width is kept. The left width is snapped and clamped so
            // both keep their content minimums, and weights are split in proportion with a floor
            // of .01. Example: widths 400 and 600 with weights 1 and 1, dragged +100, give 500 and
            // 500 with weights 1 and 1.
            if (dividerIndex >= 0)
            {
                var left = node.Children[dividerIndex];
                var right = node.Children[dividerIndex + 1];
                var leftBounds = BoundsFor(Document.Containers().Single(n => n.Id == left.Id));
                var rightBounds = BoundsFor(Document.Containers().Single(n => n.Id == right.Id));
                var total = leftBounds.Width + rightBounds.Width;
                var leftWidth = Math.Clamp(Align(leftBounds.Right + delta.X, true, left.Id) - leftBounds.Left,
                    ContentMinimumWidth(left), Math.Max(ContentMinimumWidth(left), total - ContentMinimumWidth(right)));
                var totalWeight = left.Weight + right.Weight;
                left.Width = leftWidth;
                right.Width = total - leftWidth;
                left.Weight = Math.Max(.01, totalWeight * leftWidth / total);
                right.Weight = Math.Max(.01, totalWeight * (total - leftWidth) / total);
                SetPreview(candidate, left.Id, "Resize split columns");
                return;
            }
            // The snapped top-left corner is clamped to 0 to 10000, and the offsets change by how
            // far it moves. Example: Left 300 and OffsetX 50, dragged +40, give OffsetX 90.
            if (activeMove)
            {
                var original = Document.Containers().Single(n => n.Id == activeId);
                var desiredX = Math.Clamp(Align(initial.Left + delta.X, true, activeId), 0, 10000);
                var desiredY = Math.Clamp(Align(initial.Top + delta.Y, false, activeId), 0, 10000);
                node.OffsetX = original.OffsetX + (desiredX - initial.Left);
                node.OffsetY = original.OffsetY + (desiredY - initial.Top);
                SetPreview(candidate, activeId, "Move container"); return;
            }
            // Only the edges named by the direction move, each snapped, and left and top never go
            // below 0.
            var leftEdge = edgeX < 0 ? Math.Max(0, Align(initial.Left + delta.X, true, activeId)) : initial.Left;
            var rightEdge = edgeX > 0 ? Align(initial.Right + delta.X, true, activeId) : initial.Right;
            var top = edgeY < 0 ? Math.Max(0, Align(initial.Top + delta.Y, false, activeId)) : initial.Top;
            var bottom = edgeY > 0 ? Align(initial.Bottom + delta.Y, false, activeId) : initial.Bottom;
            if (edgeX != 0)
            {
                // Width is at least 140. A left-edge drag keeps the right edge in place: with
                // initial 100 to 300 dragged -50, Width is 250 and OffsetX 50.
                node.Width = Math.Clamp(rightEdge - leftEdge, 140, 10000);
                node.OffsetX = edgeX < 0 ? initial.Right - node.Width : initial.Left;
                node.FillWidth = false;
            }
            if (edgeY != 0)
            {
                // Height is at least the header plus 60, and a top-edge drag likewise keeps the
                // bottom edge in place.
                node.Height = Math.Clamp(bottom - top, HeaderHeight + 60, 3000);
                node.OffsetY = edgeY < 0 ? initial.Bottom - node.Height.Value : initial.Top;
                node.FillHeight = false;
            }
            SetPreview(candidate, activeId, "Resize container");
        };
        // Release commits the candidate, and CommitPreview drops it when blocked; pointer capture
        // is then released.
        control.AddHandler(InputElement.PointerReleasedEvent, (_, e) => {
            if (!active) return;
            active = false;
            CommitPreview();
            e.Pointer.Capture(null);
            e.Handled = true;
        }, global::Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
        // Losing capture ends the gesture and drops the preview without committing.
        control.PointerCaptureLost += (_, _) => { active = false; CancelPreview(); };
    }
    /// <summary>
    /// Arranges the candidate in place of Document at no less than the panel's current size,
    /// collects leaf rectangles and the visible part of each card for the overlay, then restores
    /// Document and all three bound dictionaries in the finally block. The preview is blocked when
    /// any two candidate leaves overlap with positive area; edges that only touch are allowed.
    /// </summary>
    private void SetPreview(ContainerLayout candidate, string selectedId, string action)
    {
        var originalLayout = Document;
        var originalNodes = _nodeBounds.ToArray(); var originalCards = _cardBounds.ToArray(); var originalLeaves = _leafBounds.ToArray();
        double width, height;
        IEnumerable<Rect> gaps;
        try
        {
            _previewOnly = true; Document = candidate; width = Math.Max(Bounds.Width, Math.Max(MinimumWidth(candidate.Main), MinimumWidth(candidate.Footer)));
            height = Math.Max(Bounds.Height, MinimumHeight(candidate.Main) + MinimumHeight(candidate.Footer) + Gap);
            ArrangeOverride(new Size(width, height));
            _previewNodeBounds = new Dictionary<string, Rect>(_nodeBounds);
            gaps = candidate.Containers().Where(n => n.Children.Count == 0 && _leafBounds.ContainsKey(n.Id))
                .SelectMany(n => n.Cards.Where(_cardBounds.ContainsKey).Select(key =>
                {
                    var card = _cardBounds[key];
                    // Each card is cut to the leaf area below the header, so the overlay shows
                    // only what would actually be visible.
                    return card.Intersect(new Rect(_leafBounds[n.Id].X, _leafBounds[n.Id].Y + HeaderHeight,
                        _leafBounds[n.Id].Width, Math.Max(0, _leafBounds[n.Id].Height - HeaderHeight)));
                }))
                .Where(rect => rect.Width > 0 && rect.Height > 0);
            _editOverlay.Preview = _leafBounds.Values.Concat(gaps).ToArray();
            _editOverlay.Selected = _nodeBounds.GetValueOrDefault(selectedId);
        }
        finally
        {
            Document = originalLayout; _previewOnly = false;
            _nodeBounds.Clear(); foreach (var pair in originalNodes) _nodeBounds[pair.Key] = pair.Value;
            _cardBounds.Clear(); foreach (var pair in originalCards) _cardBounds[pair.Key] = pair.Value;
            _leafBounds.Clear(); foreach (var pair in originalLeaves) _leafBounds[pair.Key] = pair.Value;
        }
        var candidateRects = candidate.Containers().Where(n => n.Children.Count == 0).Select(n => _previewNodeBounds.GetValueOrDefault(n.Id)).ToArray();
        _previewBlocked = candidateRects.Where((rect, i) => candidateRects.Skip(i + 1).Any(other =>
        {
            var overlap = rect.Intersect(other);
            return overlap.Width > 0 && overlap.Height > 0;
        })).Any();
        _editOverlay.Blocked = _previewBlocked; _candidate = candidate;
        _previewStatus.Text = $"{action} - {_editOverlay.Selected?.Width:0}  {_editOverlay.Selected?.Height:0} - Release applies - Esc cancels";
        if (_previewBlocked) _previewStatus.Text = "Overlap blocked - Release keeps current layout - Esc cancels";
        // Cards are dimmed while a preview is shown; ClearPreview restores full opacity.
        foreach (var card in _cards.Values) card.Opacity = 0.4;
        _editOverlay.InvalidateVisual();
    }
    private void ClearPreview(string text)
    {
        _previewBlocked = false;
        _editOverlay.Blocked = false; _candidate = null; _editOverlay.Preview = Array.Empty<Rect>(); _editOverlay.Selected = null; _previewNodeBounds.Clear();
        _previewStatus.Text = text;
        foreach (var card in _cards.Values) card.Opacity = 1; _editOverlay.InvalidateVisual();
    }
    /// <summary>
    /// _editPointer is cleared before capture is released, so the nested CancelPreview from the
    /// capture-lost handler finds no pointer to release again.
    /// </summary>
    internal void CancelPreview()
    {
        var pointer = _editPointer;
        _editPointer = null; _armedContainer = null;
        ClearPreview("Align nearby edges - Release applies - Esc cancels");
        pointer?.Capture(null);
    }
    internal void CommitPreview()
    {
        // The candidate is taken before CancelPreview clears it; a blocked candidate is thrown
        // away.
        var committed = _previewBlocked ? null : _candidate;
        CancelPreview();
        if (committed == null) return;
        Document = committed;
        // The freeform canvas only grows, so containers moved further out stay on it.
        if (Document.Freeform)
        {
            Document.CanvasWidth = Math.Max(Document.CanvasWidth, FreeformExtent.Width);
            Document.CanvasHeight = Math.Max(Document.CanvasHeight, FreeformExtent.Height);
        }
        Rebuild();
    }
    internal double EditorZoom { get; private set; } = 1;
    /// <summary>
    /// Clamped to 25 to 200 percent; only listeners react to the change.
    /// </summary>
    internal void SetEditorZoom(double zoom)
    {
        EditorZoom = Math.Clamp(zoom, .25, 2); ContainersChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Turns the tree into absolute positions. When nothing has been arranged yet, a bounds-only
    /// pass at least 1400 by 1000 supplies positions. Each leaf that has bounds gets them as fixed
    /// offsets and sizes, and the canvas extends to the furthest leaf edge.
    /// </summary>
    private void EnableFreeform()
    {
        if (Document.Freeform) return;
        if (_nodeBounds.Count == 0)
        {
            _previewOnly = true;
            try
            {
                ArrangeOverride(new Size(Math.Max(1400, MinimumLayoutWidth), Math.Max(1000, MinimumLayoutHeight)));
            }
            finally { _previewOnly = false; }
        }
        foreach (var node in Document.Containers().Where(n => n.Children.Count == 0))
            if (_nodeBounds.TryGetValue(node.Id, out var bounds))
            {
                node.OffsetX = bounds.X; node.OffsetY = bounds.Y; node.Width = bounds.Width; node.Height = bounds.Height; node.FillWidth = false; node.FillHeight = false;
            }
        Document.CanvasWidth = Math.Max(140, _leafBounds.Values.Select(r => r.Right).DefaultIfEmpty(1400).Max());
        Document.CanvasHeight = Math.Max(60, _leafBounds.Values.Select(r => r.Bottom).DefaultIfEmpty(1000).Max());
        Document.Freeform = true;
    }
    /// <summary>
    /// Furthest right and bottom edges of the freeform leaves, at least 140 by 60, with a missing
    /// Height counted as 180. On an axis where any leaf fills, the stored canvas size is also a
    /// lower bound.
    /// </summary>
    private Size FreeformExtent => new(
        Math.Max(Document.Containers().Any(n => IsFreeformLeaf(n) && n.FillWidth == true) ? Document.CanvasWidth : 140,
            Document.Containers().Where(IsFreeformLeaf).Select(n => n.OffsetX + n.Width).DefaultIfEmpty(140).Max()),
        Math.Max(Document.Containers().Any(n => IsFreeformLeaf(n) && n.FillHeight) ? Document.CanvasHeight : 60,
            Document.Containers().Where(IsFreeformLeaf).Select(n => n.OffsetY + (n.Height ?? 180)).DefaultIfEmpty(60).Max()));

    /// <summary>
    /// Main and Footer are excluded because in freeform they only act as roots for the leaves.
    /// </summary>
    private bool IsFreeformLeaf(DashboardContainer node) => node.Children.Count == 0 && node != Document.Main && node != Document.Footer;
    /// <summary>
    /// Largest extent any leaf needs on each axis, found by planning with nothing available.
    /// </summary>
    private Size ResponsiveMinimum => new(
        Document.Containers().Where(IsFreeformLeaf).Select(n => AxisPlan(n, true, 0).Required)
            .DefaultIfEmpty(140).Max(),
        Document.Containers().Where(IsFreeformLeaf).Select(n => AxisPlan(n, false, 0).Required)
            .DefaultIfEmpty(60).Max());
    /// <summary>
    /// Responsive placement on one axis. Peers are leaves crossing this node's midline on the other
    /// axis, sorted by position. When none stretch, or peers overlap along the axis, stored
    /// geometry is used. Otherwise the gaps between peers are kept, fixed peers keep their size,
    /// stretching peers may shrink to their content minimum, and space from the first peer's start
    /// onward is shared using stored sizes as weights.
    /// </summary>
    private (double Position, double Size, double Required) AxisPlan(DashboardContainer node, bool horizontal, double available)
    {
        var middle = Across(node) + AcrossSize(node) / 2;
        var peers = Document.Containers().Where(n => IsFreeformLeaf(n) && (n == node || Across(n) <= middle && Across(n) + AcrossSize(n) > middle))
            .OrderBy(Plan).ToArray();
        if (!peers.Any(Stretches) || peers.Zip(peers.Skip(1)).Any(p => Plan(p.Second) < Plan(p.First) + PlanSize(p.First) - .01))
            return (Plan(node), PlanSize(node), peers.Max(n => Plan(n) + PlanSize(n)));
        var gaps = peers.Zip(peers.Skip(1)).Select(p => Math.Max(0, Plan(p.Second) - Plan(p.First) - PlanSize(p.First))).ToArray();
        var fixedMinimums = peers.Select(n => Stretches(n) ? Math.Min(PlanSize(n), horizontal ? ContentMinimumWidth(n) : HeaderHeight + 60) : PlanSize(n)).ToArray();
        var required = Plan(peers[0]) + gaps.Sum() + fixedMinimums.Sum();
        // Example: A at 0, 300 wide and fixed, then B at 310, 300 wide, stretching with a content
        // minimum of 180, and 1000 available. Required is 490, and 990 is shared: A keeps 300 and
        // B gets 690, placed at 310.
        var sizes = Allocate(Math.Max(required, available) - Plan(peers[0]) - gaps.Sum(), fixedMinimums,
            peers.Select(PlanSize).ToArray(), peers.Select(n => Stretches(n) ? null : (double?)PlanSize(n)).ToArray());
        double cursor = Plan(peers[0]);
        for (var i = 0; i < peers.Length; i++)
        {
            if (peers[i] == node) return (cursor, sizes[i], required);
            cursor += sizes[i] + (i < gaps.Length ? gaps[i] : 0);
        }
        return (Plan(node), PlanSize(node), required);
        // Negative offsets count as 0, and a missing height counts as 180 with at least 60.
        double Plan(DashboardContainer n) => Math.Max(0, horizontal ? n.OffsetX : n.OffsetY);
        double PlanSize(DashboardContainer n) => horizontal ? n.Width : Math.Max(60, n.Height ?? 180);
        double Across(DashboardContainer n) => Math.Max(0, horizontal ? n.OffsetY : n.OffsetX);
        double AcrossSize(DashboardContainer n) => horizontal ? n.Height ?? 180 : n.Width;
        bool Stretches(DashboardContainer n) => horizontal ? n.FillWidth == true : n.FillHeight;
    }
    /// <summary>
    /// Stored geometry while editing; when viewing, each axis is planned separately so stretching
    /// leaves follow the window size.
    /// </summary>
    private Rect FreeformBounds(DashboardContainer node, Size available)
    {
        if (_editing) return new Rect(Math.Max(0, node.OffsetX), Math.Max(0, node.OffsetY),
            node.Width, node.Height ?? 180);
        var horizontal = AxisPlan(node, true, available.Width);
        var vertical = AxisPlan(node, false, available.Height);
        return new Rect(horizontal.Position, vertical.Position, horizontal.Size, vertical.Size);
    }
    /// <summary>
    /// Switches to freeform and places a 195 by 148 container at the left edge below everything
    /// else. The rebuild runs even when AddContainerAt refuses. Scrolling is posted so it happens
    /// after the new surface has been laid out.
    /// </summary>
    private void AddContainer()
    {
        if (!_editing) return;
        EnableFreeform();
        var added = AddContainerAt(new Point(0, FreeformExtent.Height + Gap), NewContainerWidth, NewContainerHeight);
        Rebuild();
        if (added != null)
            global::Avalonia.Threading.Dispatcher.UIThread.Post(
                () => { if (_surfaces.TryGetValue(added.Id, out var surface)) surface.BringIntoView(); });
    }
    /// <summary>
    /// Most titles just capitalize the first letter, so "volume" becomes "Volume".
    /// </summary>
    private static string CardTitle(string key) => key switch { "cents" => "Pitch cents", "equalizer" => "Equalizer", "multitrack" => "Multitrack", _ => char.ToUpperInvariant(key[0]) + key[1..] };
    /// <summary>
    /// Refuses, returning null, at 60 containers or when the clamped rectangle overlaps a current
    /// leaf. Otherwise a fixed-size leaf is added under Main, selected, and the canvas grows to
    /// hold it.
    /// </summary>
    private DashboardContainer? AddContainerAt(Point point, double width, double height)
    {
        if (Document.Containers().Count() >= 60) return null;
        var rect = new Rect(Math.Max(0, point.X), Math.Max(0, point.Y), Math.Clamp(width, 140, 10000), Math.Clamp(height, 60, 3000));
        if (_leafBounds.Values.Any(r => r.Intersects(rect))) return null;
        var node = ContainerLayout.Leaf("", DashboardContainerKind.Fixed, Array.Empty<string>(), rect.Width, 1);
        node.OffsetX = rect.X; node.OffsetY = rect.Y; node.Height = rect.Height; node.FillWidth = false;
        Document.Main.Children.Add(node);
        _selectedId = node.Id;
        Document.CanvasWidth = Math.Max(Document.CanvasWidth, rect.Right);
        Document.CanvasHeight = Math.Max(Document.CanvasHeight, rect.Bottom);
        return node;
    }
    /// <summary>
    /// Finds the largest free rectangle starting at the point, up to the default new-container size
    /// and inside the canvas. Each candidate right edge (the limit, or Gap before a leaf to the
    /// right) has its bottom lowered to Gap above any leaf below in that column. Candidates under
    /// 140 by 60 or overlapping a leaf are skipped, and a point inside a leaf gives null.
    /// </summary>
    private Rect? ContainerSpaceAt(Point point)
    {
        if (!_editing || !double.IsFinite(point.X) || !double.IsFinite(point.Y) || point.X < 0 || point.Y < 0 || Document.Containers().Count() >= 60) return null;
        var canvas = new Size(Math.Max(Bounds.Width, FreeformExtent.Width), Math.Max(Bounds.Height, FreeformExtent.Height));
        var right = Math.Min(canvas.Width, point.X + NewContainerWidth);
        var bottom = Math.Min(canvas.Height, point.Y + NewContainerHeight);
        var leaves = _leafBounds.Values.ToArray();
        if (leaves.Any(rect => rect.Contains(point))) return null;
        Rect? best = null;
        foreach (var edge in leaves.Where(rect => rect.Left > point.X).Select(rect => rect.Left - Gap).Append(right))
        {
            var width = Math.Min(right, edge) - point.X;
            if (width < 140) continue;
            var lower = Math.Min(leaves.Where(rect => rect.Right > point.X && rect.Left < point.X + width && rect.Bottom > point.Y)
                .Select(rect => rect.Top - Gap).Append(bottom).Min(), bottom);
            var height = lower - point.Y;
            if (height < 60) continue;
            var candidate = new Rect(point, new Size(width, height));
            if (leaves.Any(rect => rect.Intersects(candidate))) continue;
            if (best == null || width * height > best.Value.Width * best.Value.Height) best = candidate;
        }
        return best;
    }
    /// <summary>
    /// Adds a presentation toggle above the container options for volume, playlist and transport
    /// cards.
    /// </summary>
    internal ContextMenu CardMenu(string key, DashboardContainer node)
    {
        var menu = MenuFor(node); if (!_editing) return menu;
        var items = menu.Items.Cast<object>().ToList();
        if (key is "volume" or "playlist" or "transport")
        {
            var item = new MenuItem { Header = key == "volume" ? "Horizontal volume" : key == "transport" ? "Horizontal layout" : "Dropdown playlist", ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = key == "volume" ? Document.HorizontalVolume : key == "transport" ? Document.HorizontalTransport : Document.DropdownPlaylist };
            // The transport toggle is disabled when the other arrangement would not fit, and its
            // tooltip stays visible while it is disabled.
            if (key == "transport" && !CanSetTransportPresentation(!Document.HorizontalTransport))
            {
                item.IsEnabled = false;
                ToolTip.SetTip(item, "Move or resize this container to make room for the other transport arrangement.");
                ToolTip.SetShowOnDisabled(item, true);
            }
            // Only the toggled setting is passed; null leaves the other two unchanged.
            item.Click += (_, _) => { if (_editing) SetCardPresentation(key == "volume" ? item.IsChecked : null, key == "playlist" ? item.IsChecked : null, key == "transport" ? item.IsChecked : null); };
            items.Insert(0, new Separator()); items.Insert(0, item);
        }
        menu.ItemsSource = items; return menu;
    }
    /// <summary>
    /// Cards share the width equally, at least 90 each: 600 wide with three cards gives (600 - 20 -
    /// 4) / 3 = 192. Collapsed cards are 22 tall, resized cards keep their height and others fill
    /// below the header, never below the card minimum. Clips keep each card inside the container.
    /// </summary>
    private void ArrangeHorizontalCards(DashboardContainer node, Rect rect, DashboardCard[] cards)
    {
        var cardWidth = Math.Max(90, (rect.Width - Gap * (cards.Length - 1) - 4) / cards.Length);
        var x = rect.X + 2;
        foreach (var card in cards)
        {
            var height = card.IsCollapsed ? 22 : Math.Max(CardMinimum(card.Key), Document.SizedCards.Contains(card.Key) ? Document.Heights[card.Key] : rect.Height - HeaderHeight);
            var bounds = new Rect(x, rect.Y + HeaderHeight, cardWidth, height);
            _cardBounds[card.Key] = bounds;
            if (!_previewOnly)
            {
                card.Width = cardWidth; card.Height = height;
                card.Clip = new RectangleGeometry(new Rect(0, 0, Math.Max(0, Math.Min(cardWidth, rect.Right - x)), Math.Max(0, Math.Min(height, rect.Height - HeaderHeight))));
                card.Arrange(bounds);
            }
            x += cardWidth + Gap;
        }
    }
    /// <summary>
    /// Runs once. Legacy named views are converted and added only under valid names not already
    /// present, up to 30 views. A non-empty active legacy list replaces the document.
    /// </summary>
    internal void ImportLegacy(IReadOnlyList<DashboardCardState>? active, IReadOnlyDictionary<string, DashboardCardState[]>? views, IEnumerable<DashboardCardState> defaults)
    {
        if (!_needsLegacyImport) return;
        var fallback = defaults.ToArray();
        // Backfill named views once, without duplicating entries saved by this
        // post-migration implementation.
        if (views != null)
        {
            var changed = false;
            foreach (var (name, states) in views)
            {
                if (_views.Count >= 30) break;
                if (!string.IsNullOrWhiteSpace(name) && name.Length <= 80 && !_views.ContainsKey(name))
                { _views[name] = JsonSerializer.Serialize(FromLegacy(states, fallback)); changed = true; }
            }
            if (changed) WriteViews();
        }
        _needsLegacyImport = false;
        if (active != null && active.Count > 0) Document = FromLegacy(active, fallback);
        Rebuild();
    }
    /// <summary>
    /// Starts from the default card states and overwrites those with saved entries in range;
    /// unknown keys are dropped. Each card then becomes its own fixed leaf under Main at its saved
    /// position and size, and becomes hidden, collapsed and user-sized as its state says.
    /// </summary>
    private static ContainerLayout FromLegacy(IEnumerable<DashboardCardState> saved, DashboardCardState[] defaults)
    {
        var states = defaults.ToDictionary(c => c.Key, StringComparer.Ordinal);
        var savedStates = saved.ToArray();
        foreach (var card in savedStates)
            if (states.ContainsKey(card.Key) && double.IsFinite(card.X) && double.IsFinite(card.Y)
                && card.X >= 0 && card.X <= 10000 && card.Y >= 0 && card.Y <= 10000
                && double.IsFinite(card.Width) && card.Width >= 90 && card.Width <= 10000
                && double.IsFinite(card.Height) && card.Height >= 54 && card.Height <= 3000) states[card.Key] = card;
        var layout = ContainerLayout.CreateDefault();
        // Without a separate nudge card, a saved nudge entry on the same row that sits beside
        // transport is merged into one horizontal transport spanning both, provided the wider box
        // hits no other card.
        if (!states.ContainsKey("nudge") && states.TryGetValue("transport", out var transport))
        {
            var nudge = savedStates.FirstOrDefault(card => card.Key == "nudge" && double.IsFinite(card.X) && double.IsFinite(card.Y)
                && card.X >= 0 && card.X <= 10000 && card.Y >= 0 && card.Y <= 10000
                && double.IsFinite(card.Width) && card.Width >= 90 && card.Width <= 10000
                && double.IsFinite(card.Height) && card.Height >= 54 && card.Height <= 3000);
            var x = Math.Min(transport.X, nudge?.X ?? transport.X);
            // Example: transport at X 0, 600 wide, and nudge at X 610, 300 wide, give x 0 and
            // width 910.
            var horizontalWidth = Math.Min(10000, Math.Max(transport.X + transport.Width, (nudge?.X ?? 0) + (nudge?.Width ?? 0)) - x);
            var horizontalLayout = nudge != null && double.IsFinite(nudge.X) && double.IsFinite(nudge.Width)
                && nudge.Width >= 90 && nudge.Width <= 10000 && Math.Abs(nudge.Y - transport.Y) < 1
                && (nudge.X >= transport.X + transport.Width - 1 || transport.X >= nudge.X + nudge.Width - 1)
                && TransportHasRoom(x, horizontalWidth, Math.Max(80, transport.Height));
            layout.HorizontalTransport = horizontalLayout;
            // The raised minimum height (80 horizontal, 140 vertical) is applied only when it
            // collides with no other card.
            var transportHeight = Math.Max(layout.HorizontalTransport ? 80 : 140, transport.Height);
            states["transport"] = transport with { X = layout.HorizontalTransport ? x : transport.X,
                Width = layout.HorizontalTransport ? horizontalWidth : transport.Width,
                Height = TransportHasRoom(layout.HorizontalTransport ? x : transport.X,
                    layout.HorizontalTransport ? horizontalWidth : transport.Width, transportHeight) ? transportHeight : transport.Height,
                Visible = transport.Visible || nudge?.Visible == true, Collapsed = transport.Collapsed && (nudge?.Collapsed ?? true) };
        }
        layout.Freeform = true;
        // The default tree is emptied so the legacy cards become the only leaves.
        layout.Main.Children.Clear(); layout.Footer.Children.Clear();
        layout.Hidden.Clear(); layout.Collapsed.Clear(); layout.SizedCards.Clear();
        foreach (var card in states.Values)
        {
            var node = ContainerLayout.Leaf("", DashboardContainerKind.Fixed, new[] { card.Key }, Math.Max(90, card.Width), 1);
            node.OffsetX = Math.Max(0, card.X); node.OffsetY = Math.Max(0, card.Y); node.Height = Math.Max(54, card.Height); node.FillWidth = false;
            layout.Main.Children.Add(node);
            layout.Heights[card.Key] = Math.Max(54, card.Height); layout.SizedCards.Add(card.Key);
            if (!card.Visible) layout.Hidden.Add(card.Key);
            if (card.Collapsed) layout.Collapsed.Add(card.Key);
        }
        if (!states.ContainsKey("nudge"))
            layout.Heights["transport"] = Math.Max(layout.Heights["transport"],
                layout.HorizontalTransport ? 80 : 140);
        // The canvas spans the furthest right and bottom edges of the created leaves.
        layout.CanvasWidth = layout.Main.Children.Max(n => n.OffsetX + n.Width);
        layout.CanvasHeight = Math.Max(60, layout.Main.Children.Max(n => n.OffsetY + n.Height!.Value));
        return layout;
        // True when the proposed box at transport's Y meets no other card's saved box.
        bool TransportHasRoom(double left, double candidateWidth, double height)
            => !states.Values.Where(card => card.Key != "transport")
                .Any(card => new Rect(left, transport.Y, candidateWidth, height).Intersects(new Rect(card.X, card.Y, card.Width, card.Height)));
    }
    /// <summary>
    /// Names sorted without regard to case.
    /// </summary>
    internal IEnumerable<string> SavedViewNames => _views.Keys.Order(StringComparer.OrdinalIgnoreCase);
    private string ViewsPath => _path + ".views.json";
    /// <summary>
    /// Loads at most 30 entries with names of 1 to 80 characters and JSON of at most 1,000,000
    /// characters. A missing, unreadable or malformed file leaves _views as it was.
    /// </summary>
    private void LoadViews()
    {
        if (!File.Exists(ViewsPath)) return;
        try
        {
            var stored = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ViewsPath));
            if (stored == null) return;
            foreach (var (name, json) in stored.Take(30))
                if (!string.IsNullOrWhiteSpace(name) && name.Length <= 80
                    && json != null && json.Length <= 1_000_000) _views[name] = json;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }
    /// <summary>
    /// Writes to a temporary file and moves it over the target, so the views file is replaced in
    /// one step; listeners are then notified.
    /// </summary>
    private void WriteViews()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ViewsPath)!);
        var temporary = ViewsPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(_views)); File.Move(temporary, ViewsPath, true);
        ContainersChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Names are trimmed and must be 1 to 80 characters. Overwriting an existing view is always
    /// allowed; a new name is refused once 30 views exist.
    /// </summary>
    internal void SaveView(string name)
    {
        name = name.Trim();
        if (name.Length is < 1 or > 80 || (!_views.ContainsKey(name) && _views.Count >= 30)) return;
        _views[name] = JsonSerializer.Serialize(Document); WriteViews();
    }
    internal void RestoreView(string name)
    {
        // The stored JSON is parsed against the current card keys; an unknown name does nothing.
        if (_views.TryGetValue(name, out var json)) ApplyLayout(ContainerLayout.Parse(json, _cards.Keys));
    }
    internal void DeleteView(string name) { if (_views.Remove(name)) WriteViews(); }
    /// <summary>
    /// Leaves edit mode and drops any preview before replacing the document with an adapted copy of
    /// the given layout.
    /// </summary>
    internal void ApplyLayout(ContainerLayout layout)
    {
        CancelPreview(); ClearEditorMenu(); _editing = false;
        Document = ContainerLayout.AdaptTransport(layout.Copy(), _cards.Keys);
        Rebuild();
    }
    internal void SetScale(double scale, bool fit)
    {
        // Scale is clamped to 50 to 100 percent.
        Document.UiScale = Math.Clamp(scale, .5, 1); Document.FitToWindow = fit;
        Changed(); ContainersChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// A transport change that would not fit is refused before anything else changes. Each changed
    /// card gets the default height of its new form and loses its user-sized mark; for transport,
    /// its container is widened to 1100 or 650, and a single-card container takes the card's
    /// height.
    /// </summary>
    internal void SetCardPresentation(bool? horizontalVolume = null, bool? dropdownPlaylist = null, bool? horizontalTransport = null)
    {
        if (horizontalTransport != null && !CanSetTransportPresentation(horizontalTransport.Value)) return;
        if (horizontalVolume != null) { Document.HorizontalVolume = horizontalVolume.Value; Document.Heights["volume"] = horizontalVolume.Value ? 160 : 400; Document.SizedCards.Remove("volume"); }
        if (dropdownPlaylist != null) { Document.DropdownPlaylist = dropdownPlaylist.Value; Document.Heights["playlist"] = dropdownPlaylist.Value ? 130 : 790; Document.SizedCards.Remove("playlist"); }
        if (horizontalTransport != null)
        {
            Document.HorizontalTransport = horizontalTransport.Value;
            Document.Heights["transport"] = horizontalTransport.Value ? 80 : 140;
            Document.SizedCards.Remove("transport");
            var node = Document.Containers().FirstOrDefault(n => n.Cards.Contains("transport"));
            if (node != null)
            {
                node.Width = Math.Max(node.Width, horizontalTransport.Value ? 1100 : 650);
                if (node.Cards.Count == 1) node.Height = Document.Heights["transport"];
            }
        }
        // In tree mode the containers of volume and playlist drop their stored height so it is
        // recomputed; an empty key matches no container.
        foreach (var key in new[] { horizontalVolume != null ? "volume" : "", dropdownPlaylist != null ? "playlist" : "" })
        {
            var node = Document.Containers().FirstOrDefault(n => n.Cards.Contains(key));
            if (node != null && !Document.Freeform) node.Height = null;
        }
        Rebuild();
    }
    /// <summary>
    /// Tree layouts, or layouts without a transport card, always allow the change. Freeform asks
    /// TransportBoundsClear about the container's box at the width and height the new form would
    /// need.
    /// </summary>
    internal bool CanSetTransportPresentation(bool horizontal)
    {
        var node = Document.Containers().FirstOrDefault(node => node.Cards.Contains("transport"));
        if (!Document.Freeform || node == null) return true;
        var width = Math.Max(node.Width, horizontal ? 1100 : 650);
        var height = node.Cards.Count == 1 ? horizontal ? 80 : 140 : node.Height ?? 180;
        return ContainerLayout.TransportBoundsClear(Document, node, null, new Rect(node.OffsetX, node.OffsetY, width, height));
    }
    internal static readonly string[] PresetNames =
        { "Default (Three columns)", "Two columns", "Four Columns", "Compact", "Legacy" };
    /// <summary>
    /// Maps a preset name to an embedded layout resource; any other name, "Legacy" included, gives
    /// the built-in default. Card keys accepted when parsing come from the default layout, minus
    /// nudge for the four-column preset.
    /// </summary>
    internal static ContainerLayout Preset(string name)
    {
        var resource = name switch
        {
            "Default (Three columns)" => "DefaultLayout.json", "Compact" or "New Compact" => "CompactLayout.json",
            "Two columns" => "TwoColumnLayout.json", "Four Columns" or "Four columns" => "FourColumnLayout.json", _ => null
        };
        if (resource == null) return ContainerLayout.CreateDefault();
        using var stream = typeof(ContainerDashboard).Assembly.GetManifestResourceStream("MelbeFen.Desktop." + resource)!;
        using var reader = new StreamReader(stream);
        var known = ContainerLayout.CreateDefault().Containers().SelectMany(n => n.Cards).ToArray();
        if (resource == "FourColumnLayout.json") known = known.Where(key => key != "nudge").ToArray();
        return ContainerLayout.Parse(reader.ReadToEnd(), known);
    }
    /// <summary>
    /// In edit mode every press selects the container under the pointer; right-clicks are marked
    /// handled after their menu opens.
    /// </summary>
    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!_editing) return;
        var contextMenu = e.GetCurrentPoint(this).Properties.IsRightButtonPressed;
        SelectAt(e.GetPosition(this), contextMenu);
        if (contextMenu) e.Handled = true;
    }
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape acts only while a preview, an armed container or a drag pointer exists.
        if (e.Key == Key.Escape && (_candidate != null || _armedContainer != null || _editPointer != null))
        {
            CancelPreview(); e.Handled = true;
        }
    }
    /// <summary>
    /// Scrolls the leaf under the pointer by 45 px per wheel step; wheel input with any modifier
    /// key is left alone.
    /// </summary>
    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (e.KeyModifiers != KeyModifiers.None) return;
        var node = Document.Containers()
            .FirstOrDefault(c => _leafBounds.TryGetValue(c.Id, out var r) && r.Contains(e.GetPosition(this)));
        if (node == null || !_scrollbars.TryGetValue(node.Id, out var scrollbar) || scrollbar.Maximum <= 0) return;
        // A positive wheel delta scrolls up, and the value stays within the scrollbar's range.
        scrollbar.Value = Math.Clamp(scrollbar.Value - e.Delta.Y * 45, 0, scrollbar.Maximum);
        e.Handled = true;
    }
}
