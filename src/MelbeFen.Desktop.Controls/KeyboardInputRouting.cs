namespace MelbeFen.Desktop;

/// <summary>
/// NotEnter covers every key other than Enter and its aliases.
/// </summary>
public enum EnterKeyRoute
{
    NotEnter,
    Shortcut,
    OpenSelectedTrack
}

/// <summary>
/// Maps key names to the one name shortcuts are stored under, and decides where Enter goes.
/// </summary>
public static class KeyboardInputRouting
{
    // Avalonia's Key enum gives several names to one value; ToString() may return either.
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
    {
        ["Return"] = "Enter",
        ["Prior"] = "PageUp",
        ["Next"] = "PageDown",
        ["Capital"] = "CapsLock",
        ["Snapshot"] = "PrintScreen",
        ["Oem1"] = "OemSemicolon",
        ["Oem2"] = "OemQuestion",
        ["Oem3"] = "OemTilde",
        ["Oem4"] = "OemOpenBrackets",
        ["Oem5"] = "OemPipe",
        ["Oem6"] = "OemCloseBrackets",
        ["Oem7"] = "OemQuotes",
        ["Oem102"] = "OemBackslash"
    };

    public static string NormalizeKey(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Unknown names pass through unchanged. The lookup is case-sensitive, so "return" is not
        // mapped.
        return Aliases.TryGetValue(key, out var name) ? name : key;
    }

    /// <summary>Enter opens the selected track while the playlist has focus; elsewhere it is an ordinary shortcut key.</summary>
    public static EnterKeyRoute RouteEnter(string key, bool playlistFocused)
    {
        // Aliases are normalized first, so Return routes the same as Enter.
        if (NormalizeKey(key) != "Enter") return EnterKeyRoute.NotEnter;
        return playlistFocused ? EnterKeyRoute.OpenSelectedTrack : EnterKeyRoute.Shortcut;
    }
}
