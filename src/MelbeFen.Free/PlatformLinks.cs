using System;
using MelbeFen.Platform;
using MelbeFen.Platform.Windows;

namespace MelbeFen.Free;

/// <summary>
/// Opens the upgrade destination through the platform launcher.
/// </summary>
internal static class PlatformLinks
{
    /// <summary>
    /// Builds a new Windows launcher on every call and ignores the launch result.
    /// </summary>
    public static void OpenProPage()
    {
        OpenUri(new Uri("https://upgrade.example"));
    }

    public static bool OpenUri(Uri uri)
    {
        IPlatformLauncher launcher = new WindowsPlatformLauncher();
        return launcher.OpenUri(uri);
    }
}
