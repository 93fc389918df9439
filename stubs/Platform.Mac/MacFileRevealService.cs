// Stand-in for revealing an item in Finder: xdg-open opens the folder that holds it (or the folder itself).
namespace MelbeFen.Platform.Mac;

public sealed class MacFileRevealService : IFileRevealService
{
    public bool Reveal(string? path)
    {
        // No openable folder fails explicitly; never fall back to another location.
        if (string.IsNullOrWhiteSpace(path)) return false;
        var full = Path.GetFullPath(path);
        var folder = Directory.Exists(full) ? full : Path.GetDirectoryName(full);
        return folder is not null && Directory.Exists(folder) && XdgOpen.Start(folder);
    }
}
