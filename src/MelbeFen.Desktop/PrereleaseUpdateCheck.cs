/*
 * Decides whether a version string is an alpha or beta prerelease and, when the check is manual,
 * opens a download-check page in the browser.
 */
using MelbeFen.Licensing;

namespace MelbeFen.Desktop;

internal static class PrereleaseUpdateCheck
{
    internal static bool TryHandle(string version, string rid, bool manual, Action<Uri> openBrowser)
    {
        // Exactly two prerelease identifiers are needed: "alpha" or "beta", then ASCII digits. So
        // "1.2.0-beta.3" is handled, while "1.2.0-rc.1" or "1.2.0-beta" returns false.
        if (!SemanticVersion.TryParse(version, out SemanticVersion parsed) ||
            parsed.PreRelease.Count != 2 ||
            parsed.PreRelease[0] is not ("alpha" or "beta") ||
            !parsed.PreRelease[1].All(char.IsAsciiDigit))
        {
            return false;
        }
        if (rid is not ("win-x64" or "osx-arm64"))
            throw new InvalidOperationException("Prerelease updates support Windows x64 and Apple-silicon Mac only.");
        if (manual)
        {
            // Build metadata after '+' is dropped before the version is escaped into the query.
            string baseVersion = version.Split('+')[0];
            openBrowser(new Uri($"https://portal.example/downloads/check?channel={parsed.PreRelease[0]}&version={Uri.EscapeDataString(baseVersion)}&edition=pro&rid={rid}"));
        }
        return true;
    }
}
