/*
 * Checks one settings archive entry before it is accepted. The raw bytes are first parsed as a
 * generic JSON document under a depth limit and scanned for duplicate properties. The entry name
 * then picks the typed document to deserialize, along with the checks for its object graph, paths
 * and control dictionaries. Unknown names are rejected. JSON, argument, unsupported and
 * path-length failures raised anywhere in these steps become the single exception that Invalid
 * returns, so callers see one kind of failure.
 */
using System.Text.Json;
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

internal static partial class SettingsArchive
{
    /// <summary>Accepts an archive entry only if it is exactly the settings document its name stands for.</summary>
    private static void ValidateJson(string entryName, byte[] bytes)
    {
        try
        {
            // The untyped parse serves only the duplicate check and is disposed before typed
            // reading. The typed reads later parse the same bytes again with JsonOptions.
            using (var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = JsonOptions.MaxDepth }))
            {
                RejectDuplicateProperties(document.RootElement);
            }

            switch (entryName)
            {
                case "desktop-preferences.json":
                    var preferences = Read<DesktopPreferences>(bytes);
                    ValidateObjectGraph(preferences);
                    ValidatePath(preferences.StemStoragePath);
                    // Missing recent-file or recent-playlist lists count as empty, so a null list
                    // passes instead of failing.
                    foreach (var path in (preferences.RecentFiles ?? []).Concat(preferences.RecentPlaylists ?? []))
                    {
                        ValidatePath(path);
                    }

                    break;
                case "desktop-session.json":
                    var session = Read<DesktopSessionState>(bytes);
                    ValidateObjectGraph(session);
                    foreach (var path in session.Playlist.Concat(session.Tracks.Keys))
                    {
                        ValidatePath(path);
                    }

                    if (session.LoadedTrackPath is not null) ValidatePath(session.LoadedTrackPath);
                    if (session.PlaylistPath is not null) ValidatePath(session.PlaylistPath);
                    break;
                case "keyboard-shortcuts.json":
                    var mapping = Read<KeyboardMappingDocument>(bytes);
                    // The shortcut document must carry exactly the current schema version; an
                    // older or newer version is refused, not migrated.
                    if (mapping.SchemaVersion != KeyboardMappingDocument.CurrentSchemaVersion)
                    {
                        throw Invalid();
                    }

                    ValidateMappings(mapping.Overrides);
                    break;
                case "keyboard-shortcut-lists.json":
                    var lists = Read<DesktopKeyboardProfileState>(bytes);
                    ValidateObjectGraph(lists);
                    // CustomLists must be usable as a non-generic dictionary; a null value or any
                    // other shape is refused before its lists are walked.
                    ValidateControlDictionary(lists.CustomLists as System.Collections.IDictionary ?? throw Invalid());
                    foreach (var list in lists.CustomLists.Values)
                    {
                        ValidateMappings(list);
                    }

                    break;
                case "external-controls.json":
                // Both entry names deserialize to the same settings type and get the same checks.
                case "external-control.json":
                    var controls = Read<ExternalControlSettings>(bytes);
                    foreach (var dictionary in new System.Collections.IDictionary?[]
                             {
                                 controls.Bindings, controls.DeviceBindings, controls.DeviceProfiles,
                                 controls.DeviceIgnoredMessages, controls.DeviceEnabled, controls.DeviceInterpretations,
                                 controls.DeviceContinuousBindings, controls.DeviceDefaultsVersions, controls.DeviceModifiers,
                                 controls.DeviceLaneButtonBindings, controls.DeviceLaneContinuousBindings
                             })
                    {
                        // Absent dictionaries are skipped; only present ones are checked.
                        if (dictionary is not null) ValidateControlDictionary(dictionary);
                    }

                    ValidateObjectGraph(controls);
                    break;
                case "playlist.json":
                    var playlist = Read<PlaylistSnapshot>(bytes);
                    ValidateObjectGraph(playlist);
                    foreach (var path in playlist.Paths)
                    {
                        ValidatePath(path);
                    }

                    break;
                default:
                    throw Invalid();
            }
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or ArgumentException
                                              or PathTooLongException)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// A document that is the JSON literal null deserializes to null and is refused here rather
    /// than passed on.
    /// </summary>
    private static T Read<T>(byte[] bytes) where T : class =>
        JsonSerializer.Deserialize<T>(bytes, JsonOptions) ?? throw Invalid();
}
