/*
 * Resolves per-user directories for application data, cache and temporary files, choosing a
 * location by operating system. Each property read creates its directory if needed before
 * returning the path. The cache directory sits inside the application data directory, so reading
 * it creates both.
 */
using System;
using System.IO;

namespace MelbeFen.Platform;

public sealed class DesktopPlatformPaths : IPlatformPaths
{
    public string ApplicationDataDirectory => Ensure(GetApplicationDataDirectory());

    public string CacheDirectory => Ensure(Path.Combine(ApplicationDataDirectory, "cache"));

    public string TemporaryDirectory => Ensure(Path.Combine(Path.GetTempPath(), "MelbeFen"));

    public static string GetApplicationDataDirectory()
    {
        if (OperatingSystem.IsMacOS())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support",
                "MelbeFen");
        }

        if (OperatingSystem.IsLinux())
        {
            string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // An unset, empty or whitespace-only XDG_DATA_HOME falls back to the .local/share
            // folder under the user profile.
            if (string.IsNullOrWhiteSpace(dataHome))
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".local",
                    "share",
                    "MelbeFen");
            }

            return Path.Combine(dataHome, "MelbeFen");
        }

        // Any system that is neither macOS nor Linux, such as Windows, uses the local application
        // data folder.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelbeFen");
    }

    private static string Ensure(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }
}
