namespace MelbeFen.Platform.Mac;

/// <summary>
/// Folders of the macOS build: ~/Library/Application Support/MelbeFen, as <see cref="DesktopPlatformPaths"/>
/// resolves them for every desktop platform.
/// </summary>
public sealed class MacPlatformPaths : IPlatformPaths
{
    /// <summary>
    /// Every folder comes from the shared desktop resolver; this class adds no macOS-specific path
    /// logic.
    /// </summary>
    private readonly DesktopPlatformPaths _paths = new();

    public string ApplicationDataDirectory => _paths.ApplicationDataDirectory;
    public string CacheDirectory => _paths.CacheDirectory;
    public string TemporaryDirectory => _paths.TemporaryDirectory;
}
