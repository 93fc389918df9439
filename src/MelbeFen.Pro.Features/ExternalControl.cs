/*
 * Maps MIDI and HUI controller input to editor actions, using default binding tables chosen by
 * profile and device, version-gated rewriting of stored bindings, per-lane button and fader
 * defaults, and JSON persistence of settings and device profiles. Defaults, DefaultsVersion and
 * the migration methods all branch on Normalize together with Cs18AiMcu.IsMainPort.
 * AddMissingDefaults uses a device's stored defaults version to decide whether bindings still
 * equal to older MCU defaults get replaced before missing keys are filled. HuiDecoder keeps zone
 * and modifier state per channel, so a zone-select message must arrive before port messages on
 * that channel are decoded.
 */
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

public static class ExternalControlProfiles
{
    public const string Automatic = "Automatic MIDI/HUI";
    public const string Generic = "Generic MIDI Learn";
    public const string Mcu = "Mackie MCU Transport (Experimental)";
    private const string LegacyMcu = "Mackie MCU Transport";
    public static readonly IReadOnlyList<string> Names = [Automatic, Mcu];
    /// <summary>
    /// Stored per device; AddMissingDefaults treats stored versions 1 to 3 on the CS18 main port as
    /// older than Cs18McuDefaultsVersion.
    /// </summary>
    public const int McuDefaultsVersion = 2;
    public const int Cs18McuDefaultsVersion = 4;

    /// <summary>
    /// Any name other than Mcu or the legacy MCU name, including Generic, normalizes to Automatic.
    /// </summary>
    public static string Normalize(string profile) => profile == Mcu || profile == LegacyMcu ? Mcu : Automatic;

    /// <summary>
    /// Each call builds a new dictionary, so callers may mutate the result. Keys use hex bytes
    /// after "MIDI:", and "CHORD:" keys put a modifier in front of the same message.
    /// </summary>
    public static Dictionary<string, KeyboardAction> Defaults(string profile, string? deviceName = null) =>
        Normalize(profile) == Mcu && Cs18AiMcu.IsMainPort(deviceName)
            ? new()
            {
                ["MIDI:90:5B"] = KeyboardAction.RewindOneBeat,
                ["MIDI:90:5C"] = KeyboardAction.AddMarker,
                ["MIDI:90:5D"] = KeyboardAction.StopToTop,
                ["MIDI:90:5E"] = KeyboardAction.FastForward,
                ["CHORD:SHIFT|MIDI:90:5F"] = KeyboardAction.SkipNotes9Up,
                ["CHORD:CTRL|MIDI:90:5B"] = KeyboardAction.RewindOneBar,
                ["CHORD:CTRL|MIDI:90:5D"] = KeyboardAction.NextMarker,
                ["CHORD:OPTION|MIDI:90:5B"] = KeyboardAction.ZoomOut,
                ["CHORD:OPTION|MIDI:90:5D"] = KeyboardAction.ZoomIn
            }
            : profile == Mcu
                ? new() {
                    ["MIDI:90:5B"] = KeyboardAction.ZoomOut, ["MIDI:90:5C"] = KeyboardAction.ZoomIn,
                    ["MIDI:90:5D"] = KeyboardAction.StopToTop, ["MIDI:90:5E"] = KeyboardAction.FastForward,
                    ["CHORD:CTRL|MIDI:90:5B"] = KeyboardAction.RewindOneBar,
                    ["CHORD:CTRL|MIDI:90:5D"] = KeyboardAction.NextMarker,
                    ["CHORD:OPTION|MIDI:90:5B"] = KeyboardAction.ZoomOut,
                    ["CHORD:OPTION|MIDI:90:5D"] = KeyboardAction.ZoomIn
                }
                : [];

    /// <summary>
    /// Example: Mcu on the main port gives 4, Mcu on another device gives 2, and Automatic gives 0.
    /// </summary>
    public static int DefaultsVersion(string profile, string? deviceName = null) =>
        Normalize(profile) == Mcu
            ? Cs18AiMcu.IsMainPort(deviceName) ? Cs18McuDefaultsVersion : McuDefaultsVersion
            : 0;

    /// <summary>
    /// Acts only when the previous version is exactly 3 and key 5D is still bound to Start; it then
    /// rebinds that key to StopToTop in place and returns true, otherwise it changes nothing.
    /// </summary>
    public static bool MigrateUnsafeCs18StopDefault(string profile,
        IDictionary<string, KeyboardAction> bindings, string? deviceName, int previousVersion)
    {
        if (Normalize(profile) != Mcu || !Cs18AiMcu.IsMainPort(deviceName)
            || previousVersion != 3
            || !bindings.TryGetValue("MIDI:90:5D", out var stop)
            || stop != KeyboardAction.Start)
            return false;
        bindings["MIDI:90:5D"] = KeyboardAction.StopToTop;
        return true;
    }

    public static ExternalControlSettings MigrateUnsafeCs18StopDefaults(
        ExternalControlSettings settings, out bool changed)
    {
        // Copies the stored versions into a case-insensitive dictionary, so device-name lookups
        // ignore case and the original map is left untouched.
        var versions = new Dictionary<string, int>(settings.DeviceDefaultsVersions ?? [],
            StringComparer.OrdinalIgnoreCase);
        changed = false;
        foreach (var (device, bindings) in settings.DeviceBindings ?? [])
        {
            // Devices with no stored version read as 0, which fails the version-3 check and is
            // skipped.
            if (!MigrateUnsafeCs18StopDefault(settings.ProfileFor(device), bindings, device,
                versions.GetValueOrDefault(device)))
                continue;
            versions[device] = Cs18McuDefaultsVersion;
            changed = true;
        }
        // The bindings dictionaries inside settings have already been changed in place; only the
        // versions map needs a new record, and unchanged settings are returned as the same
        // instance.
        return changed ? settings with { DeviceDefaultsVersions = versions } : settings;
    }

    public static bool AddMissingDefaults(string profile,
        IDictionary<string, KeyboardAction> bindings, string? deviceName = null,
        int previousVersion = 0)
    {
        var changed = false;
        // A previous version of 0 means none was stored, so this upgrade pass is skipped and only
        // missing keys are filled below.
        if (Normalize(profile) == Mcu && Cs18AiMcu.IsMainPort(deviceName)
            && previousVersion is > 0 and < Cs18McuDefaultsVersion)
        {
            changed |= MigrateUnsafeCs18StopDefault(profile, bindings, deviceName, previousVersion);
            var previousDefaults = Defaults(Mcu);
            // A binding is replaced only if the user still has the generic MCU action. Example:
            // key 5B bound to ZoomOut becomes RewindOneBeat, but a user-chosen action is kept; 5D
            // is unchanged because both tables map it to StopToTop.
            foreach (var (key, action) in Defaults(profile, deviceName))
                if (previousDefaults.TryGetValue(key, out var previous)
                    && bindings.TryGetValue(key, out var current)
                    && current == previous
                    && action != previous)
                {
                    bindings[key] = action;
                    changed = true;
                }
        }
        // Existing keys are never overwritten here, so customized bindings survive; key matching
        // uses the bindings dictionary's own comparer.
        foreach (var (key, action) in Defaults(profile, deviceName))
        {
            if (bindings.ContainsKey(key)) continue;
            bindings[key] = action;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Yields 24 bindings, three per lane 0 to 7. Example, lane 3: select 90:1B (24+3), mute 90:13
    /// (16+3), solo 90:0B (8+3).
    /// </summary>
    public static List<LaneButtonControlBinding> Cs18LaneButtonDefaults() =>
        Enumerable.Range(0, 8).SelectMany(lane => new[]
        {
            new LaneButtonControlBinding($"MIDI:90:{24 + lane:X2}", lane, LaneButtonControlTarget.Select),
            new LaneButtonControlBinding($"MIDI:90:{16 + lane:X2}", lane, LaneButtonControlTarget.Mute),
            new LaneButtonControlBinding($"MIDI:90:{8 + lane:X2}", lane, LaneButtonControlTarget.Solo)
        }).ToList();

    /// <summary>
    /// One volume binding per lane, keyed "E0" through "E7".
    /// </summary>
    public static List<LaneContinuousControlBinding> Cs18LaneContinuousDefaults() =>
        Enumerable.Range(0, 8)
            .Select(lane => new LaneContinuousControlBinding($"E{lane:X1}", lane,
                LaneContinuousControlTarget.Volume, 0, 64, 127, false, false,
                ExternalModifiers.None)).ToList();

    public static bool AddMissingCs18LaneDefaults(ICollection<LaneButtonControlBinding> buttons,
        ICollection<LaneContinuousControlBinding> continuous,
        IEnumerable<string>? reservedButtonKeys = null,
        IEnumerable<string>? reservedContinuousKeys = null)
    {
        var changed = false;
        // Reserved keys are compared ignoring case; a null argument means nothing is reserved.
        var reservedButtons = reservedButtonKeys?.ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? [];
        var reservedContinuous = reservedContinuousKeys?.ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? [];
        // A default is skipped if its key is reserved or already used by any existing binding,
        // whatever that binding's lane or target.
        foreach (var binding in Cs18LaneButtonDefaults())
            if (!reservedButtons.Contains(binding.MessageKey)
                && !buttons.Any(existing => existing.MessageKey.Equals(
                    binding.MessageKey, StringComparison.OrdinalIgnoreCase)))
            {
                buttons.Add(binding);
                changed = true;
            }
        foreach (var binding in Cs18LaneContinuousDefaults())
            if (!reservedContinuous.Contains(binding.MessageKey)
                && !continuous.Any(existing => existing.MessageKey.Equals(
                    binding.MessageKey, StringComparison.OrdinalIgnoreCase)))
            {
                continuous.Add(binding);
                changed = true;
            }
        return changed;
    }

    /// <summary>
    /// Returns null for pairs not listed; ToString then omits the name.
    /// </summary>
    public static string? HuiControlName(byte zone, byte port) => (zone, port) switch
    {
        (0x0E, 0x01) => "Rewind / CS18AI RTZ", (0x0E, 0x02) => "Fast Forward", (0x0E, 0x03) => "Stop",
        (0x0E, 0x04) => "Play", (0x0E, 0x05) => "Record",
        (0x0F, 0x00) => "Start", (0x0F, 0x01) => "End", (0x0F, 0x03) => "Loop", (0x0F, 0x04) => "Previous",
        (0x1B, 0x00) => "Next", (0x0B, 0x02) => "Shift", (0x00, 0x00) => "Fader touch", _ => null
    };
}

public readonly record struct HuiEvent(byte Channel, byte Zone, byte Port, bool IsPress,
    HuiModifiers Modifiers, HuiModifiers ModifierChanged = HuiModifiers.None)
{
    /// <summary>
    /// True only for events produced by a modifier key press or release.
    /// </summary>
    public bool IsModifier => ModifierChanged != 0;
    public string BindingKey
    {
        get
        {
            // Modifier names always appear in the order CTRL, OPTION, SHIFT. Example: Ctrl and
            // Shift held, zone 0x0E, port 0x04 gives "HUI:CTRL+SHIFT:0E:04"; with no modifiers it
            // is "HUI:0E:04". The channel is not part of the key.
            var names = new[]{(Modifiers.HasFlag(HuiModifiers.Ctrl)?"CTRL":null),
                (Modifiers.HasFlag(HuiModifiers.Option)?"OPTION":null),(Modifiers.HasFlag(HuiModifiers.Shift)?"SHIFT":null)}
                .Where(x => x is not null).ToList();
            return names.Count == 0 ? $"HUI:{Zone:X2}:{Port:X2}" :
                $"HUI:{string.Join('+', names)}:{Zone:X2}:{Port:X2}";
        }
    }
    public override string ToString() => IsModifier
        ? $"HUI {ModifierChanged} modifier {(IsPress ? "press" : "release")}"
        : $"HUI zone {Zone:X2}, port {Port:X2}, {(IsPress ? "press" : "release")}{(Modifiers == 0 ? "" : $", modifiers {Modifiers}")}{(ExternalControlProfiles.HuiControlName(Zone, Port) is string name ? " (" + name + ")" : "")}";
}

public sealed class HuiDecoder
{
    /// <summary>
    /// Indexed by MIDI channel 0 to 15; a zone stays null until that channel sends a zone-select.
    /// </summary>
    private readonly byte?[] _zones = new byte?[16];
    private readonly HuiModifiers[] _modifiers = new HuiModifiers[16];

    public HuiEvent? Process(MidiMessage message)
    {
        // Only messages whose Command is 0xB0 are considered; everything else yields no event.
        if (message.Command != 0xB0) return null;
        // Controller 0x0F selects the zone for later port messages on this channel and produces no
        // event.
        if (message.Data1 == 0x0F) { _zones[message.Channel] = message.Data2; return null; }
        // Port messages (controller 0x2F) are dropped until a zone is known; other controllers are
        // ignored.
        if (message.Data1 != 0x2F || _zones[message.Channel] is not { } zone) return null;

        // Low six bits carry the port and bit 0x40 the press state. Example: Data2 0x44 gives port
        // 4 pressed, 0x04 gives port 4 released.
        var port = (byte)(message.Data2 & 0x3F);
        var press = (message.Data2 & 0x40) != 0;
        // In zone 0x08, ports 0, 1 and 5 are Ctrl, Shift and Option; everything else is an
        // ordinary control.
        var modifier = zone == 0x08 ? port switch { 0 => HuiModifiers.Ctrl, 1 => HuiModifiers.Shift, 5 => HuiModifiers.Option, _ => HuiModifiers.None } : HuiModifiers.None;
        if (modifier != 0)
        {
            // State is updated before the event is built, so the event carries the modifier set as
            // it is after this change.
            if (press) _modifiers[message.Channel] |= modifier; else _modifiers[message.Channel] &= ~modifier;
            return new(message.Channel, zone, port, press, _modifiers[message.Channel], modifier);
        }
        return new(message.Channel, zone, port, press, _modifiers[message.Channel]);
    }

    /// <summary>
    /// Clears every channel's zone to null and drops all held modifiers.
    /// </summary>
    public void Reset() { Array.Clear(_zones); Array.Clear(_modifiers); }
}

public static class ExternalControlPersistence
{
    private static readonly System.Text.Json.JsonSerializerOptions Options = new() { WriteIndented = true };
    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelbeFen", "external-control.json");
    /// <summary>
    /// A missing file, a JSON null or any read or parse failure all return the same empty default
    /// settings.
    /// </summary>
    public static ExternalControlSettings Load() { try { return File.Exists(DefaultPath) ? System.Text.Json.JsonSerializer.Deserialize<ExternalControlSettings>(File.ReadAllText(DefaultPath), Options) ?? new(false, "") : new(false, ""); } catch { return new(false, ""); } }
    /// <summary>
    /// Creates the folder first, then overwrites any existing file.
    /// </summary>
    public static void Save(ExternalControlSettings settings) { Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath)!); File.WriteAllText(DefaultPath, System.Text.Json.JsonSerializer.Serialize(settings, Options)); }
    public static void Reset() { if (File.Exists(DefaultPath)) File.Delete(DefaultPath); }

    public static ExternalDeviceProfileFile ImportProfile(string path)
    {
        // A file holding JSON null is rejected rather than returned.
        var loaded = System.Text.Json.JsonSerializer.Deserialize<ExternalDeviceProfileFile>(File.ReadAllText(path), Options)
            ?? throw new InvalidDataException("Device profile is empty.");
        // Only schemas 1 and 2 are accepted.
        if (loaded.SchemaVersion is not (1 or 2))
            throw new InvalidDataException($"Unsupported device-profile schema {loaded.SchemaVersion}.");
        // The protocol is normalized, so unknown or Generic names become Automatic.
        return loaded with { Protocol = ExternalControlProfiles.Normalize(loaded.Protocol) };
    }

    /// <summary>
    /// Always writes schema 2; the with-expression leaves the caller's record unchanged.
    /// </summary>
    public static void ExportProfile(string path, ExternalDeviceProfileFile profile) =>
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(
            profile with { SchemaVersion = 2 }, Options));
}
