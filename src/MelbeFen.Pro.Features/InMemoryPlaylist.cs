/*
 * Holds an ordered list of unique full paths with one selected position, kept on a valid entry, or
 * -1 when empty, across adds, removals, moves and reorders.
 */
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

public sealed class InMemoryPlaylist
{
    private readonly List<string> _paths = [];

    public IReadOnlyList<string> Paths => _paths;
    public int SelectedIndex { get; private set; } = -1;
    public string? SelectedPath => SelectedIndex < 0 || SelectedIndex >= _paths.Count ? null : _paths[SelectedIndex];

    /// <summary>
    /// Blank entries are skipped and the rest normalized to full paths; duplicates, even within one
    /// call, are dropped by a linear scan. Adding to a list with no selection selects entry 0.
    /// Returns how many were added.
    /// </summary>
    public int Add(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        int added = 0;
        foreach (string value in paths)
        {
            if (string.IsNullOrWhiteSpace(value)) continue;
            string path = Path.GetFullPath(value);
            if (_paths.Contains(path, FileSystemPathComparer.Instance)) continue;
            _paths.Add(path);
            added++;
        }
        if (SelectedIndex < 0 && _paths.Count > 0) SelectedIndex = 0;
        return added;
    }

    public bool Select(int index)
    {
        if (index < 0 || index >= _paths.Count) return false;
        SelectedIndex = index;
        return true;
    }

    /// <summary>
    /// With selection at 2, removing 0 moves it to 1 so the same item stays selected; removing the
    /// selected item keeps the index, now on the next item, or clamps to the new last one.
    /// </summary>
    public int RemoveAt(int index)
    {
        if (index < 0 || index >= _paths.Count) return 0;
        _paths.RemoveAt(index);
        if (_paths.Count == 0) SelectedIndex = -1;
        else if (SelectedIndex > index) SelectedIndex--;
        else if (SelectedIndex >= _paths.Count) SelectedIndex = _paths.Count - 1;
        return 1;
    }

    public void Clear() { _paths.Clear(); SelectedIndex = -1; }
    public int Replace(IEnumerable<string> paths) { Clear(); return Add(paths); }

    public string? Move(int offset)
    {
        if (_paths.Count == 0) return null;
        int current = SelectedIndex < 0 ? 0 : SelectedIndex;
        // The double modulo wraps negative offsets: with 3 items at 0, offset -1 gives (-1 % 3 +
        // 3) % 3 = 2.
        SelectedIndex = ((current + offset) % _paths.Count + _paths.Count) % _paths.Count;
        return SelectedPath;
    }

    public string? SelectNextAfter(string? loadedPath)
    {
        if (string.IsNullOrWhiteSpace(loadedPath)) return null;
        int index = _paths.FindIndex(path => FileSystemPathComparer.Instance.Equals(path, loadedPath));
        // Unlike Move, this does not wrap: after the last item, or for a path not listed, it
        // returns null and leaves the selection.
        if (index < 0 || index + 1 >= _paths.Count) return null;
        SelectedIndex = index + 1;
        return SelectedPath;
    }

    public bool Reorder(int oldIndex, int newIndex)
    {
        if (oldIndex < 0 || oldIndex >= _paths.Count || newIndex < 0 || newIndex >= _paths.Count || oldIndex == newIndex) return false;
        string path = _paths[oldIndex];
        _paths.RemoveAt(oldIndex);
        _paths.Insert(newIndex, path);
        // The selection follows the moved item, wherever it was before.
        SelectedIndex = newIndex;
        return true;
    }
}
