namespace MelbeFen.Desktop;

internal sealed record PublicProRelease(
    int Schema,
    string Product,
    string Edition,
    string Channel,
    string Rid,
    string Version,
    int ReleaseRevision,
    string MinimumVersion,
    DateTimeOffset ReleasedUtc);
