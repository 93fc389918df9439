// Stand-in for opening with the macOS `open` command (Launch Services): hands the address on to xdg-open.
using System.ComponentModel;
using System.Diagnostics;

namespace MelbeFen.Platform.Mac;

public sealed class MacPlatformLauncher : IPlatformLauncher
{
    public bool OpenUri(Uri uri) => XdgOpen.Start(uri.IsFile ? uri.LocalPath : uri.AbsoluteUri);
}

internal static class XdgOpen
{
    public static bool Start(string target)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { target }, UseShellExecute = false });
            // xdg-open ends at once when it finds no program for the target; a program it starts may keep it running.
            return process is not null && (!process.WaitForExit(TimeSpan.FromSeconds(2)) || process.ExitCode == 0);
        }
        catch (Win32Exception)
        {
            return false;
        }
    }
}
