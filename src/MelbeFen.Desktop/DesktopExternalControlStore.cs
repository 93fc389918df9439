/*
 * Stores external control settings as indented JSON, running every load, save and reset through
 * SettingsBackupService.WithSettingsAccess for the given path. Load returns fresh default settings
 * when the file is missing or an I/O, permission or parse error occurs. It then applies the CS18
 * stop-default migration and, when that changes anything, writes the result back through Save
 * before returning it.
 */
using System.Text.Json;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

/// <summary>Desktop-owned settings store for external control mappings.</summary>
public static class DesktopExternalControlStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static ExternalControlSettings Load(string path) => SettingsBackupService.WithSettingsAccess(
        path,
        () =>
        {
            try
            {
                var loaded = File.Exists(path)
                    ? JsonSerializer.Deserialize<ExternalControlSettings>(File.ReadAllText(path), Options) ?? new()
                    : new ExternalControlSettings();
                loaded = ExternalControlProfiles.MigrateUnsafeCs18StopDefaults(loaded, out var migrated);
                // Settings are written back only when the migration reports a change, so an
                // unchanged file is left as it is.
                if (migrated) Save(path, loaded);
                return loaded;
            }
            catch (IOException) { return new ExternalControlSettings(); }
            catch (UnauthorizedAccessException) { return new ExternalControlSettings(); }
            catch (JsonException) { return new ExternalControlSettings(); }
        });

    public static void Save(string path, ExternalControlSettings settings) => SettingsBackupService.WithSettingsAccess(
        path,
        () =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            // Writing to a .tmp sibling first and then moving it over the target with overwrite
            // means a failed write leaves the previous settings file in place.
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Options));
            File.Move(temporary, path, true);
        });

    public static void Reset(string path) => SettingsBackupService.WithSettingsAccess(
        path,
        () =>
        {
            if (File.Exists(path)) File.Delete(path);
        });
}
