/*
 * Turns layout JSON into a usable ContainerLayout. A document that fails to parse, is not version
 * 2, lacks Main or Footer, or fails the tree checks is replaced by the adapted default. An
 * accepted layout is repaired instead: null sets are emptied, unknown and duplicate cards are
 * dropped, missing cards are added hidden, and heights and scale are clamped. IsValid walks both
 * trees through Collect, which also normalizes each node it passes.
 */
namespace MelbeFen.Desktop;

using System.Text.Json;

/// <summary>How a dashboard container places its content.</summary>
public enum DashboardContainerKind
{
    Fixed,
    Dynamic,
    Split
}

public sealed partial class ContainerLayout
{
    /// <summary>Reads a saved or embedded layout; an unreadable or foreign document yields the default layout.</summary>
    public static ContainerLayout Parse(string json, IEnumerable<string> expectedCards)
    {
        var expected = expectedCards.ToArray();
        ContainerLayout? layout;
        try { layout = JsonSerializer.Deserialize<ContainerLayout>(json); }
        catch (JsonException) { layout = null; }
        // Any of these conditions discards the whole document rather than repairing it.
        if (layout is null || layout.Version != 2 || layout.Main is null || layout.Footer is null || !IsValid(layout))
            return AdaptTransport(CreateDefault(), expected);
        layout.Heights ??= new(StringComparer.Ordinal);
        layout.Hidden ??= [];
        layout.Collapsed ??= [];
        layout.SizedCards ??= [];
        layout = AdaptTransport(layout, expected);
        var known = expected.ToHashSet(StringComparer.Ordinal);
        var placed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in layout.Containers())
            node.Cards = node.Cards.Where(key => known.Contains(key) && placed.Add(key)).ToList();
        // The first non-split container without children, other than the two roots, receives the
        // cards missing from the document.
        var firstLeaf = layout.Containers().FirstOrDefault(node => node.Children.Count == 0
            && node.Kind != DashboardContainerKind.Split && !ReferenceEquals(node, layout.Main) && !ReferenceEquals(node, layout.Footer));
        foreach (var key in expected.Where(key => !placed.Contains(key)))
        {
            // With no such container, missing cards stay unplaced and are not marked hidden.
            if (firstLeaf is null) break;
            firstLeaf.Cards.Add(key);
            layout.Hidden.Add(key);
        }
        foreach (var key in layout.Heights.Keys.Where(key => !known.Contains(key) || !double.IsFinite(layout.Heights[key])).ToArray())
            layout.Heights.Remove(key);
        foreach (var key in layout.Heights.Keys.ToArray())
            layout.Heights[key] = Math.Clamp(layout.Heights[key], 22, 3000);
        layout.Hidden.RemoveWhere(key => !known.Contains(key));
        layout.Collapsed.RemoveWhere(key => !known.Contains(key));
        layout.SizedCards.RemoveWhere(key => !known.Contains(key));
        // NaN or infinite scale becomes 1; other values are clamped to .5..1.
        layout.UiScale = double.IsFinite(layout.UiScale) ? Math.Clamp(layout.UiScale, .5, 1) : 1;
        return layout;
    }

    private static bool IsValid(ContainerLayout layout)
    {
        var nodes = new List<DashboardContainer>();
        foreach (var root in new[] { layout.Main, layout.Footer })
            if (!Collect(root, nodes, 0)) return false;
        // Rejects trees with more than 60 containers, any repeated id across both roots, or a
        // non-finite canvas size.
        return nodes.Count <= 60
            && nodes.Select(node => node.Id).Distinct(StringComparer.Ordinal).Count() == nodes.Count
            && double.IsFinite(layout.CanvasWidth) && double.IsFinite(layout.CanvasHeight);
    }

    /// <summary>
    /// Depth starts at 0 for each root, so nine levels pass and a tenth fails. All stops at the
    /// first bad child.
    /// </summary>
    private static bool Collect(DashboardContainer? node, List<DashboardContainer> nodes, int depth)
    {
        if (node is null || depth > 8 || string.IsNullOrEmpty(node.Id) || node.Cards is null || node.Children is null
            || !Enum.IsDefined(node.Kind)
            || !double.IsFinite(node.OffsetX) || !double.IsFinite(node.OffsetY) || !double.IsFinite(node.Width) || !double.IsFinite(node.Weight)
            || node.Height is { } height && !double.IsFinite(height))
            return false;
        // These normalizations run while validating, so a node is already changed even if a later
        // node fails. Example: a weight of 0 becomes .1.
        node.Name ??= "";
        node.Width = Math.Clamp(node.Width, 0, 10000);
        node.Weight = Math.Clamp(node.Weight, .1, 100);
        nodes.Add(node);
        return node.Children.All(child => Collect(child, nodes, depth + 1));
    }
}
