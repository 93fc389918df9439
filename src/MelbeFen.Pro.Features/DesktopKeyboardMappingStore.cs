/*
 * Stores keyboard shortcut overrides in keyboard-shortcuts.json inside the given directory. Every
 * load, save and reset runs through SettingsBackupService.WithSettingsAccess for that path, and
 * only non-blank keys pass the key filter.
 */
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

/// <summary>Platform wrapper around the shared keyboard mapping file format.</summary>
public sealed class DesktopKeyboardMappingStore(string applicationDataDirectory)
{
    private readonly string _path = Path.Combine(applicationDataDirectory, "keyboard-shortcuts.json");

    public KeyboardMappingState Load() => SettingsBackupService.WithSettingsAccess(_path, () =>
        KeyboardMappingPersistence.LoadState(_path, key => !string.IsNullOrWhiteSpace(key)));

    public void Save(IReadOnlyDictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> overrides) => SettingsBackupService.WithSettingsAccess(_path, () =>
        KeyboardMappingPersistence.Save(_path, overrides, key => !string.IsNullOrWhiteSpace(key)));

    /// <summary>
    /// Deleting the file means the next Load finds no stored overrides.
    /// </summary>
    public void Reset() => SettingsBackupService.WithSettingsAccess(_path, () => { if (File.Exists(_path)) File.Delete(_path); });
}
