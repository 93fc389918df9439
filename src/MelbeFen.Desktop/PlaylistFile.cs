/*
 * Converts between playlist files and lists of absolute track paths. XSPF is chosen by file
 * extension and every other file is read as line-based M3U. Saving writes a temporary file first
 * and then moves it over the target.
 */
using System.Text;
using System.Xml.Linq;

namespace MelbeFen.Desktop;

/// <summary>Reads and writes M3U, M3U8 and XSPF playlists of local audio files.</summary>
internal static class PlaylistFile
{
    private static readonly XNamespace Xspf = "http://xspf.org/ns/0/";

    public static IReadOnlyList<string> Load(string path)
    {
        // Relative entries resolve against the folder that holds the playlist.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // For M3U, lines are trimmed and stripped of a leading BOM, and lines starting with '#'
        // (such as #EXTINF) are skipped.
        IEnumerable<string> entries = IsXspf(path)
            ? XDocument.Load(path).Descendants(Xspf + "location").Select(location => location.Value.Trim())
            : File.ReadAllLines(path, Encoding.UTF8)
                .Select(line => line.Trim().TrimStart('\uFEFF'))
                .Where(line => line.Length > 0 && !line.StartsWith('#'));
        return entries.Where(entry => entry.Length > 0).Select(entry => LocalPath(entry, directory)).ToArray();
    }

    public static void Save(string path, IEnumerable<string> tracks)
    {
        var fullPaths = tracks.Select(Path.GetFullPath).ToArray();
        // Writing to path + ".tmp" and then moving with overwrite replaces the target in one step
        // instead of leaving it half-written.
        var temporary = path + ".tmp";
        if (IsXspf(path))
        {
            var document = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                new XElement(Xspf + "playlist", new XAttribute("version", "1"),
                    new XElement(Xspf + "trackList", fullPaths.Select(track =>
                        new XElement(Xspf + "track",
                            new XElement(Xspf + "location", new Uri(track).AbsoluteUri),
                            new XElement(Xspf + "title", Path.GetFileNameWithoutExtension(track)))))));
            using (var stream = File.Create(temporary)) document.Save(stream);
        }
        else
        {
            var lines = new List<string> { "#EXTM3U" };
            foreach (var track in fullPaths)
            {
                lines.Add("#EXTINF:-1," + Path.GetFileNameWithoutExtension(track));
                lines.Add(track);
            }
            // The text is written as UTF-8 without a BOM.
            File.WriteAllLines(temporary, lines, new UTF8Encoding(false));
        }
        File.Move(temporary, path, true);
    }

    private static bool IsXspf(string path)
        => string.Equals(Path.GetExtension(path), ".xspf", StringComparison.OrdinalIgnoreCase);

    private static string LocalPath(string entry, string directory)
    {
        if (Uri.TryCreate(entry, UriKind.Absolute, out var uri) && !Path.IsPathRooted(entry))
        {
            if (!uri.IsFile) throw new InvalidDataException("Playlist references a track that is not a local file.");
            return Path.GetFullPath(uri.LocalPath);
        }
        return Path.GetFullPath(Path.Combine(directory, entry));
    }
}
