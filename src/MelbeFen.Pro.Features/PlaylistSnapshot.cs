/*
 * Saves the playlist's paths and selected index as playlist.json in the application-data
 * directory, and runs both the write and the read through SettingsBackupService.WithSettingsAccess
 * on that file. Load does not throw for a missing, null or unreadable file. It returns an empty
 * snapshot with selection -1 instead, and otherwise returns a cleaned list.
 */
using System.Text.Json;
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

public sealed record PlaylistSnapshot(IReadOnlyList<string> Paths, int SelectedIndex);

public sealed class PlaylistSnapshotStore
{
    private const string FileName = "playlist.json";
    private readonly string _path;

    public PlaylistSnapshotStore(string applicationDataDirectory)
    {
        if (string.IsNullOrWhiteSpace(applicationDataDirectory))
        {
            throw new ArgumentException("An application-data directory is required.", nameof(applicationDataDirectory));
        }
        _path = Path.Combine(applicationDataDirectory, FileName);
    }

    public void Save(InMemoryPlaylist playlist)
    {
        SettingsBackupService.WithSettingsAccess(_path, () =>
        {
            ArgumentNullException.ThrowIfNull(playlist);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Paths are copied into a new array, so the snapshot does not follow later changes to
            // the playlist.
            var snapshot = new PlaylistSnapshot(playlist.Paths.ToArray(), playlist.SelectedIndex);
            File.WriteAllText(_path, JsonSerializer.Serialize(snapshot));
        });
    }

    public PlaylistSnapshot Load()
    {
        return SettingsBackupService.WithSettingsAccess(_path, () =>
        {
            if (!File.Exists(_path))
            {
                return new PlaylistSnapshot(Array.Empty<string>(), -1);
            }
            try
            {
                var snapshot = JsonSerializer.Deserialize<PlaylistSnapshot>(File.ReadAllText(_path));
                if (snapshot is null)
                {
                    return new PlaylistSnapshot(Array.Empty<string>(), -1);
                }
                // Blank entries are dropped, the rest are made absolute, files that no longer
                // exist are removed, and duplicates under FileSystemPathComparer are reduced to
                // their first occurrence.
                var paths = snapshot.Paths
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Select(Path.GetFullPath)
                    .Where(File.Exists)
                    .Distinct(FileSystemPathComparer.Instance)
                    .ToArray();
                // The saved index is clamped to the positions of the cleaned list. For example,
                // index 5 with three surviving paths becomes 2, and -1 becomes 0 whenever any path
                // remains.
                var selection = paths.Length == 0 ? -1 : Math.Clamp(snapshot.SelectedIndex, 0, paths.Length - 1);
                return new PlaylistSnapshot(paths, selection);
            }
            catch (JsonException)
            {
                return new PlaylistSnapshot(Array.Empty<string>(), -1);
            }
            catch (IOException)
            {
                return new PlaylistSnapshot(Array.Empty<string>(), -1);
            }
            catch (UnauthorizedAccessException)
            {
                return new PlaylistSnapshot(Array.Empty<string>(), -1);
            }
        });
    }
}
