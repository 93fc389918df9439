/*
 * Stores the name of the active shortcut list and any named custom lists in
 * keyboard-shortcut-lists.json. Load never throws for a missing, unreadable or malformed file; it
 * falls back to the first preset with no custom lists. It also drops any list that
 * KeyboardMapping.WithOverrides rejects. Save checks every list first, then writes to a temporary
 * file and moves it over the real one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

public sealed record DesktopKeyboardProfileState(string ActiveList, IReadOnlyDictionary<string, Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>> CustomLists);

public sealed class DesktopKeyboardProfileStore(string applicationDataDirectory)
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _path = Path.Combine(applicationDataDirectory, "keyboard-shortcut-lists.json");

    public DesktopKeyboardProfileState Load() => SettingsBackupService.WithSettingsAccess(_path, () =>
    {
        DesktopKeyboardProfileState? stored;
        try
        {
            if (!File.Exists(_path)) return Empty();
            stored = JsonSerializer.Deserialize<DesktopKeyboardProfileState>(File.ReadAllText(_path), Options);
            if (stored is null) return Empty();
            // List names are trimmed and compared without regard to case, so names that differ
            // only in case or spacing collapse into one entry, and the last one read wins.
            var lists = new Dictionary<string, Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>>(StringComparer.OrdinalIgnoreCase);
            foreach (var list in stored.CustomLists ?? new Dictionary<string, Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>>())
            {
                if (string.IsNullOrWhiteSpace(list.Key) || list.Value is null) continue;
                // WithOverrides is called only to validate the list. An ArgumentException drops
                // that one list and keeps the rest.
                try { KeyboardMapping.WithOverrides(list.Value); lists[list.Key.Trim()] = new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>(list.Value); }
                catch (ArgumentException) { continue; }
            }
            // The stored active name is kept only if it names a custom list that survived
            // validation or a known preset. Otherwise the first preset becomes active.
            return new DesktopKeyboardProfileState(stored.ActiveList is not null && (lists.ContainsKey(stored.ActiveList) || KeyboardMappingPresets.Names.Contains(stored.ActiveList)) ? stored.ActiveList : KeyboardMappingPresets.Names[0], lists);
        }
        catch (IOException) { return Empty(); }
        catch (UnauthorizedAccessException) { return Empty(); }
        catch (JsonException) { return Empty(); }
    });

    public void Save(DesktopKeyboardProfileState state) => SettingsBackupService.WithSettingsAccess(_path, () =>
    {
        // Validation happens before anything is written, so an invalid list throws and leaves the
        // existing file untouched.
        foreach (var list in state.CustomLists.Values) KeyboardMapping.WithOverrides(list);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        // Writing to a temporary file and then moving it means a failed write cannot leave a
        // half-written settings file in place.
        File.WriteAllText(temp, JsonSerializer.Serialize(state, Options));
        File.Move(temp, _path, overwrite: true);
    });

    public void Reset() => SettingsBackupService.WithSettingsAccess(_path, () => { if (File.Exists(_path)) File.Delete(_path); });

    private static DesktopKeyboardProfileState Empty() => new(KeyboardMappingPresets.Names[0], new Dictionary<string, Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>>(StringComparer.OrdinalIgnoreCase));
}
