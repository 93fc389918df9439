/*
 * Loads and saves one window's placement as JSON at a fixed path. Load returns null for a missing,
 * unreadable or malformed file, or for a width or height not above zero, so callers fall back to
 * default sizing. Save writes a sibling .tmp file first and then moves it over the target.
 */
using System.Text.Json;

namespace MelbeFen.Desktop;

/// <summary>A window's last normal size and position.</summary>
internal sealed record DesktopWindowPlacement(double Width, double Height, int? X, int? Y);

/// <summary>Keeps one window's placement in a JSON file.</summary>
internal sealed class DesktopWindowPlacementStore(string path)
{
    public DesktopWindowPlacement? Load()
    {
        try
        {
            var placement = File.Exists(path) ? JsonSerializer.Deserialize<DesktopWindowPlacement>(File.ReadAllText(path)) : null;
            return placement is { Width: > 0, Height: > 0 } ? placement : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Save(DesktopWindowPlacement placement)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(placement));
        File.Move(temporary, path, true);
    }
}
