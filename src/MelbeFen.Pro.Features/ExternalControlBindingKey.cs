/*
 * Parses binding key strings into control names plus a modifier flag set, and formats or rewrites
 * those keys. Parse handles "CHORD:" keys with pipe-separated parts and "HUI:" keys whose second
 * colon field is a plus-joined modifier prefix. Any other key is treated as one control with no
 * modifiers. Describe and FormatModifiers build display text from the parsed result. WithModifier
 * sets or clears one flag and passes the controls to ExternalControlProcessor.ComposeBindingKey to
 * rebuild the key.
 */
namespace MelbeFen.Pro.Features;

using System.Linq;

/// <summary>
/// The control and modifier parts of a binding key, formatted for display.
/// </summary>
public readonly record struct ExternalBindingDescription(string Control, string Modifiers);

public static class ExternalControlBindingKey
{
    /// <summary>
    /// Case-insensitive, so chord parts such as "ctrl" are still taken as modifiers rather than
    /// controls.
    /// </summary>
    private static readonly HashSet<string> ModifierNames = new(["CTRL", "OPTION", "SHIFT", "ALT"], StringComparer.OrdinalIgnoreCase);

    public static ExternalBindingDescription Describe(string key)
    {
        var (controls, modifiers) = Parse(key);
        // A chord made only of modifiers, such as "CHORD:CTRL|SHIFT", has no controls and shows as
        // "—".
        return new(controls.Length == 0 ? "—" : string.Join(" + ", controls), FormatModifiers(modifiers));
    }

    public static ExternalModifiers Modifiers(string key) => Parse(key).Modifiers;

    public static string WithModifier(string key, ExternalModifiers modifier, bool add)
    {
        var (controls, modifiers) = Parse(key);
        // Adding Shift to a Ctrl key gives Ctrl|Shift; removing a flag that is not set leaves the
        // set unchanged.
        modifiers = add ? modifiers | modifier : modifiers & ~modifier;
        return ExternalControlProcessor.ComposeBindingKey(controls, modifiers);
    }

    public static string FormatModifiers(ExternalModifiers modifiers)
        => FormatModifiers(Enum.GetValues<ExternalModifiers>().Distinct().Where(value => value != ExternalModifiers.None && modifiers.HasFlag(value))
            .Select(ModifierName));

    private static string FormatModifiers(IEnumerable<string> modifiers)
    {
        var names = modifiers.ToArray();
        // An empty modifier set displays as "None".
        return names.Length == 0 ? "None" : string.Join(" + ", names.Select(DisplayModifier));
    }
    private static string ModifierName(ExternalModifiers modifier) => modifier switch
    {
        ExternalModifiers.Ctrl => "CTRL",
        ExternalModifiers.Option => "OPTION",
        ExternalModifiers.Shift => "SHIFT",
        ExternalModifiers.Alt => "ALT",
        _ => modifier.ToString().ToUpperInvariant()
    };
    private static string DisplayModifier(string modifier) => modifier.ToUpperInvariant() switch
    {
        "CTRL" => "Control", "OPTION" => "Option", "SHIFT" => "Shift", "ALT" => "Alt", _ => modifier
    };

    private static (string[] Controls, ExternalModifiers Modifiers) Parse(string key)
    {
        if (key.StartsWith("CHORD:", StringComparison.OrdinalIgnoreCase))
        {
            // Skips the six-character "CHORD:" prefix; "CHORD:Note 60|ctrl" yields control "Note
            // 60" and modifier Ctrl.
            var parts = key[6..].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var controls = parts.Where(part => !ModifierNames.Contains(part)).ToArray();
            var modifiers = ParseModifiers(parts.Where(ModifierNames.Contains));
            return (controls, modifiers);
        }

        if (key.StartsWith("HUI:", StringComparison.OrdinalIgnoreCase))
        {
            // "HUI:CTRL+SHIFT:1:2" splits into four fields and becomes control "HUI:1:2" with
            // Ctrl|Shift.
            var parts = key.Split(':');
            if (parts.Length >= 4)
            {
                var prefix = parts[1].Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // If any prefix item is not a modifier name, the whole key is kept unchanged. An
                // empty prefix, as in "HUI::1:2", passes with no modifiers and its field is
                // dropped.
                if (prefix.All(ModifierNames.Contains))
                    return (["HUI:" + string.Join(':', parts.Skip(2))], ParseModifiers(prefix));
            }
        }

        return ([key], ExternalModifiers.None);
    }

    private static ExternalModifiers ParseModifiers(IEnumerable<string> names)
    {
        var modifiers = ExternalModifiers.None;
        // Only names already filtered against ModifierNames reach this point, so the fallback adds
        // nothing.
        foreach (var name in names) modifiers |= name.ToUpperInvariant() switch
        {
            "CTRL" => ExternalModifiers.Ctrl,
            "OPTION" => ExternalModifiers.Option,
            "SHIFT" => ExternalModifiers.Shift,
            "ALT" => ExternalModifiers.Alt,
            _ => ExternalModifiers.None
        };
        return modifiers;
    }
}
