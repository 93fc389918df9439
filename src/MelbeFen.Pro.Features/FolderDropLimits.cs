namespace MelbeFen.Pro.Features;

/// <summary>
/// Outcome of a directory drop.
/// </summary>
public sealed record FolderDropResult(int AddedCandidates, int Skipped, bool Limited, bool Canceled,
    bool Failed = false);

/// <summary>Effective limits for a folder import.</summary>
internal sealed record FolderDropLimits(
    int Entries = 100000,
    int AudioFiles = 10000,
    int Depth = 32,
    int Batch = 100,
    int Seconds = 30);
