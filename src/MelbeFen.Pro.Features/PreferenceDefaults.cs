/*
 * Holds default preference values and the checks used to validate stored colour settings.
 */
namespace MelbeFen.Pro.Features;

public static class PreferenceDefaults
{
    public const int SchemaVersion = 1;
    public const string ColorScheme = "Dark";
    public const string Language = "en-US";
    public const string EqualizerPreset = "Flat";
    public static string StemStoragePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelbeFen",
        "Stems");

    /// <summary>
    /// Accepts only "Dark" or "Light", matched with case sensitivity.
    /// </summary>
    public static bool IsColorScheme(string value) =>
        value is ColorScheme or "Light";

    /// <summary>
    /// Requires '#' followed by six hex digits of either case. "#65B9FF" passes, while "#65B9F" and
    /// null fail.
    /// </summary>
    public static bool IsHexColor(string value) =>
        value is not null && value.Length == 7 && value[0] == '#' && value[1..].All(Uri.IsHexDigit);

    /// <summary>
    /// Default colour for each stem name. Lookups ignore the case of the name.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> StemColors =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Main"] = "#65B9FF",
            ["Drums"] = "#FF6B6B",
            ["Bass"] = "#4DD0E1",
            ["Guitar"] = "#FFD166",
            ["Piano"] = "#B388FF",
            ["Vocal"] = "#66E08A",
            ["Other"] = "#FF9F43",
            ["Recording"] = "#F06292"
        };
}
