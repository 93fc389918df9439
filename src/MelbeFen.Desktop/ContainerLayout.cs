/*
 * Models a dashboard as two container trees, Main and Footer, whose leaf containers hold card
 * keys. It edits them by moving cards or containers and pruning branches left empty, and saves or
 * loads them as JSON. Every edit finds nodes through Containers() by Id or by card membership, so
 * lookups always see the current tree. When the file is missing or cannot be read, Load builds the
 * default layout and passes it through AdaptTransport, which folds a "nudge" card into "transport"
 * when the expected cards have no nudge.
 */
namespace MelbeFen.Desktop;

using Avalonia;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Versioned dashboard layout schema (v2).</summary>
public sealed partial class ContainerLayout
{
    public bool Freeform { get; set; }

    /// <summary>Default layout: main columns above a playback row.</summary>
    public static ContainerLayout CreateDefault()
    {
        var layout = new ContainerLayout
        {
            Main = new DashboardContainer
            {
                Kind = DashboardContainerKind.Split,
                Name = "Main columns",
                Children =
                [
                    Leaf("Playlist", DashboardContainerKind.Fixed, ["playlist"], 240),
                    new DashboardContainer
                    {
                        Name = "Practice",
                        Kind = DashboardContainerKind.Dynamic,
                        Children =
                        [
                            Leaf("Track and waveform", DashboardContainerKind.Dynamic, ["track", "waveform"], 220),
                            Split("Speed and pitch",
                                Leaf("Speed", DashboardContainerKind.Dynamic, ["speed"], 220),
                                Leaf("Pitch", DashboardContainerKind.Dynamic, ["pitch"], 220),
                                Leaf("Cents", DashboardContainerKind.Dynamic, ["cents"], 220)),
                            Leaf("Multitrack", DashboardContainerKind.Dynamic, ["multitrack"], 220)
                        ]
                    },
                    Leaf("Mixer", DashboardContainerKind.Fixed, ["volume", "pan", "equalizer"], 200)
                ]
            },
            Footer = Split("Playback row",
                Leaf("Transport", DashboardContainerKind.Dynamic, ["transport"], 220, 2),
                Leaf("Nudge", DashboardContainerKind.Dynamic, ["nudge"], 220))
        };
        // Heights is keyed by card key with ordinal comparison, matching the dictionary created by
        // the property initializer.
        layout.Heights = new(StringComparer.Ordinal)
        {
            ["track"] = 110,
            ["waveform"] = 180,
            ["speed"] = 110,
            ["pitch"] = 110,
            ["cents"] = 110,
            ["multitrack"] = 390,
            ["playlist"] = 790,
            ["volume"] = 400,
            ["pan"] = 80,
            ["equalizer"] = 310,
            ["transport"] = 80,
            ["nudge"] = 80
        };
        // Children[1] is the "Practice" column built above, so reordering Main's default children
        // would move this flag to another column.
        layout.Main.FillHeight = true;
        layout.Main.Children[1].FillHeight = true;
        return layout;
    }

    /// <summary>
    /// ToList gives each leaf its own list, so later Move calls change only this container's cards.
    /// </summary>
    public static DashboardContainer Leaf(string name, DashboardContainerKind kind, string[] cards, double width = 220, double weight = 1) => new()
    {
        Name = name,
        Kind = kind,
        Cards = cards.ToList(),
        Width = width,
        Weight = weight
    };

    public static DashboardContainer Split(string name, params DashboardContainer[] children) =>
        new() { Name = name, Kind = DashboardContainerKind.Split, Children = children.ToList() };

    /// <summary>
    /// Pre-order walk: Main, then its descendants depth-first, then Footer and its descendants. It
    /// is lazy, so each call re-walks the current trees.
    /// </summary>
    public IEnumerable<DashboardContainer> Containers() => Walk(Main).Concat(Walk(Footer));
    static IEnumerable<DashboardContainer> Walk(DashboardContainer node) => new[] { node }
        .Concat(node.Children.SelectMany(Walk));
    public bool Move(string key, string targetId, int index)
    {
        // A card can only land in a non-Split container with no children. The source is the first
        // container in walk order that holds the key.
        var target = Containers().FirstOrDefault(c => c.Id == targetId && c.Children.Count == 0 && c.Kind != DashboardContainerKind.Split);
        var source = Containers().FirstOrDefault(c => c.Cards.Contains(key));
        if (target is null || source is null) return false;
        var from = source.Cards.IndexOf(key);
        source.Cards.Remove(key);
        // Removal shifts later cards left, so the target index is corrected. For example, with
        // cards [a,b,c], moving a to index 2 removes it to give [b,c], lowers index to 1, and
        // yields [b,a,c], with a still before c.
        if (ReferenceEquals(source, target) && from < index) index--;
        // Out-of-range indices are clamped, so negative values insert first and large values
        // append.
        target.Cards.Insert(Math.Clamp(index, 0, target.Cards.Count), key);
        return true;
    }

    /// <summary>
    /// Refuses to remove either root or any subtree that still holds a card. After detaching the
    /// node it recurses upward while the parent is left with no children and no cards, stopping at
    /// Main or Footer.
    /// </summary>
    public bool RemoveEmpty(string id)
    {
        var target = Containers().FirstOrDefault(c => c.Id == id);
        if (target is null || ReferenceEquals(target, Main) || ReferenceEquals(target, Footer)
            || Walk(target).Any(c => c.Cards.Count > 0)) return false;
        var parent = Containers().FirstOrDefault(c => c.Children.Contains(target));
        if (parent is null) return false;
        parent.Children.Remove(target);
        if (!ReferenceEquals(parent, Main) && !ReferenceEquals(parent, Footer) && parent.Children.Count == 0 && parent.Cards.Count == 0)
            RemoveEmpty(parent.Id);
        return true;
    }
    public bool HorizontalVolume { get; set; }
    public bool DropdownPlaylist { get; set; }
    public bool HorizontalTransport { get; set; }

    /// <summary>
    /// Deep copy by a JSON round-trip, so only serialized properties carry over.
    /// </summary>
    public ContainerLayout Copy() => JsonSerializer.Deserialize<ContainerLayout>(JsonSerializer.Serialize(this))!;

    /// <summary>
    /// Rejects moving a root, moving a node onto itself, or moving it into its own subtree, which
    /// would form a cycle. A Dynamic target that has children receives the node as its last child.
    /// Otherwise the node goes beside the target in the target's parent, before or after it
    /// depending on the flag.
    /// </summary>
    public bool MoveContainer(string id, string targetId, bool after)
    {
        var node = Containers().FirstOrDefault(c => c.Id == id);
        var target = Containers().FirstOrDefault(c => c.Id == targetId);
        if (node is null || target is null || ReferenceEquals(node, target) || ReferenceEquals(node, Main) || ReferenceEquals(node, Footer) || Walk(node).Contains(target)) return false;
        var from = Containers().FirstOrDefault(c => c.Children.Contains(node));
        var to = target.Kind == DashboardContainerKind.Dynamic && target.Children.Count > 0 ? target : Containers().FirstOrDefault(c => c.Children.Contains(target));
        // A move between different parents is refused once the destination already has 8 children.
        // Reordering within the same parent is never capped.
        if (from is null || to is null || !ReferenceEquals(from, to) && to.Children.Count >= 8) return false;
        from.Children.Remove(node);
        // The index is read after removal. For example, with children [n,x,t], moving n after t
        // removes it to give [x,t], IndexOf(t) is 1, n is inserted at 2, and the result is
        // [x,t,n].
        to.Children.Insert(ReferenceEquals(target, to) ? to.Children.Count : to.Children.IndexOf(target) + (after ? 1 : 0), node);
        if (!ReferenceEquals(from, to) && !ReferenceEquals(from, Main) && !ReferenceEquals(from, Footer) && from.Children.Count == 0 && from.Cards.Count == 0)
            RemoveEmpty(from.Id);
        return true;
    }

    public int Version { get; set; } = 2;
    public double CanvasWidth { get; set; } = 1400;
    public double CanvasHeight { get; set; } = 1000;
    public DashboardContainer Main { get; set; } = new() { Kind = DashboardContainerKind.Split, Name = "Main columns" };
    public DashboardContainer Footer { get; set; } = new() { Kind = DashboardContainerKind.Split, Name = "Playback row" };
    public Dictionary<string, double> Heights { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> Hidden { get; set; } = [];
    public HashSet<string> Collapsed { get; set; } = [];
    public HashSet<string> SizedCards { get; set; } = [];
    public double UiScale { get; set; } = 1;
    public bool FitToWindow { get; set; } = true;
    /// <summary>
    /// Writes to a sibling ".tmp" file and then moves it over the target with overwrite, so an
    /// interrupted write does not leave a half-written layout at path.
    /// </summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, true);
    }
    public static ContainerLayout Load(string path, IEnumerable<string> expectedCards)
    {
        if (!File.Exists(path)) return AdaptTransport(CreateDefault(), expectedCards);
        // Only IO and permission errors fall back to the default; any other exception thrown by
        // Parse propagates.
        try { return Parse(File.ReadAllText(path), expectedCards); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return AdaptTransport(CreateDefault(), expectedCards); }
    }
    internal static ContainerLayout AdaptTransport(ContainerLayout layout, IEnumerable<string> expectedCards)
    {
        var cards = expectedCards.ToHashSet(StringComparer.Ordinal);
        // Leaves the layout unchanged when the expected cards still include nudge or do not
        // include transport.
        if (cards.Contains("nudge") || !cards.Contains("transport")) return layout;
        var transport = layout.Containers().FirstOrDefault(node => node.Cards.Contains("transport"));
        var nudge = layout.Containers().FirstOrDefault(node => node.Cards.Contains("nudge"));
        if (transport is not null && nudge is not null)
        {
            // Transport stays hidden or collapsed only if nudge was hidden or collapsed too.
            if (!layout.Hidden.Contains("nudge")) layout.Hidden.Remove("transport");
            if (!layout.Collapsed.Contains("nudge")) layout.Collapsed.Remove("transport");
            var parent = layout.Containers().FirstOrDefault(node => node.Children.Contains(transport) && node.Children.Contains(nudge));
            // The cards count as side by side when they share a container that has HorizontalCards
            // set. For separate containers, nudge must be alone in its container and the vertical
            // offsets must match within 1. In freeform mode one box must also start at or past the
            // other's right edge, and otherwise both must be children of a Split parent.
            bool adjacent = ReferenceEquals(transport, nudge)
                ? transport.HorizontalCards
                : nudge.Cards.Count == 1 && Math.Abs(transport.OffsetY - nudge.OffsetY) < 1
                    && (layout.Freeform ? nudge.OffsetX >= transport.OffsetX + transport.Width - 1
                        || transport.OffsetX >= nudge.OffsetX + nudge.Width - 1 : parent?.Kind == DashboardContainerKind.Split);
            // The union span is left at the smaller offset and width up to the larger right edge,
            // capped at 10000. For example, transport at x=0 w=220 and nudge at x=230 w=220 give
            // left 0 and width 450.
            var left = Math.Min(transport.OffsetX, nudge.OffsetX);
            var width = Math.Min(10000, Math.Max(
                transport.OffsetX + transport.Width, nudge.OffsetX + nudge.Width) - left);
            // In freeform mode the widened box, at least 80 tall, must not overlap any other leaf
            // before the merge is treated as horizontal.
            if (adjacent && layout.Freeform && !ReferenceEquals(transport, nudge))
            {
                adjacent = nudge.Cards.Count == 1
                    && TransportBoundsClear(layout, transport, nudge, new(left, transport.OffsetY, width,
                        Math.Max(80, transport.Height ?? 80)));
            }
            layout.HorizontalTransport = adjacent;
            if (adjacent && !ReferenceEquals(transport, nudge))
            {
                // Without freeform the widths are summed with a 10 gap, so 220 + 220 becomes 450.
                if (layout.Freeform) { transport.Width = width; transport.OffsetX = left; }
                else transport.Width = Math.Min(10000, transport.Width + nudge.Width + 10);
            }
            nudge.Cards.Remove("nudge");
            // The nudge container is pruned through RemoveEmpty once it is left empty, which may
            // also remove empty ancestors.
            if (nudge.Cards.Count == 0 && nudge.Children.Count == 0) layout.RemoveEmpty(nudge.Id);
        }
        // Nudge state is purged even when no nudge container was found.
        layout.Heights.Remove("nudge"); layout.Hidden.Remove("nudge"); layout.Collapsed.Remove("nudge");
        layout.SizedCards.Remove("nudge");
        // The minimum transport height is 80 when horizontal and 140 otherwise. The default stored
        // height of 80 becomes 140 when the merge was not horizontal.
        var transportBase = layout.HorizontalTransport ? 80 : 140;
        layout.Heights["transport"] = Math.Max(transportBase, layout.Heights.GetValueOrDefault("transport", transportBase));
        if (transport?.Height is { } height)
        {
            // In freeform mode the container's own height is raised only if the taller box stays
            // clear of the other leaves.
            if (!layout.Freeform || TransportBoundsClear(layout, transport, null, new(transport.OffsetX, transport.OffsetY,
                    transport.Width, Math.Max(transportBase, height))))
                transport.Height = Math.Max(transportBase, height);
        }
        return layout;
    }
    /// <summary>
    /// Tests the rectangle against every leaf except transport, the removed container and the two
    /// roots. A leaf without an explicit Height is estimated as the sum of its cards' Heights, at
    /// 110 for each missing key, and at least 60.
    /// </summary>
    internal static bool TransportBoundsClear(ContainerLayout layout, DashboardContainer transport,
        DashboardContainer? removed, Rect bounds)
        => !layout.Containers().Where(node => node.Children.Count == 0 &&
            !ReferenceEquals(node, transport) && !ReferenceEquals(node, removed) &&
            !ReferenceEquals(node, layout.Main) && !ReferenceEquals(node, layout.Footer))
            .Any(node => bounds.Intersects(new Rect(node.OffsetX, node.OffsetY, node.Width,
                node.Height ?? Math.Max(60, node.Cards.Sum(key =>
                    layout.Heights.GetValueOrDefault(key, 110))))));
}
