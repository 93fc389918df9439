/*
 * Returns a new most-recent-first list of paths, leaving the input sequence unchanged.
 */
namespace MelbeFen.Core;
public static class RecentFileList{
    /// <summary>
    /// Distinct keeps the first match, so re-adding a listed path moves it to the front; capacity 0
    /// or below throws.
    /// </summary>
    public static IReadOnlyList<string> Add(IEnumerable<string> existing,string path,int capacity=10)=>
        capacity<=0?throw new ArgumentOutOfRangeException(nameof(capacity)):
        existing.Prepend(path).Distinct(FileSystemPathComparer.Instance).Take(capacity).ToArray();
}
