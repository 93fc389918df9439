/*
 * Stores external-controller settings as an immutable record: top-level fields describe one named
 * device, and the dictionaries hold per-device values keyed by device name. Each lookup method
 * prefers the dictionary entry and uses the top-level fields only when the name equals DeviceName.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

public sealed record ExternalControlSettings(
    bool Enabled = false,
    string DeviceName = "",
    string Profile = "Generic MIDI Learn",
    Dictionary<string, KeyboardAction>? Bindings = null,
    Dictionary<string, Dictionary<string, KeyboardAction>>? DeviceBindings = null,
    Dictionary<string, string>? DeviceProfiles = null,
    Dictionary<string, List<string>>? DeviceIgnoredMessages = null,
    Dictionary<string, bool>? DeviceEnabled = null,
    Dictionary<string, Dictionary<string, MidiMessageInterpretation>>? DeviceInterpretations = null,
    Dictionary<string, List<ContinuousControlBinding>>? DeviceContinuousBindings = null,
    Dictionary<string, int>? DeviceDefaultsVersions = null,
    Dictionary<string, List<ExternalModifierDefinition>>? DeviceModifiers = null,
    Dictionary<string, List<LaneButtonControlBinding>>? DeviceLaneButtonBindings = null,
    Dictionary<string, List<LaneContinuousControlBinding>>? DeviceLaneContinuousBindings = null)
{
    /// <summary>
    /// Kept out of JSON so it isn't written beside Bindings. A null Bindings yields a new empty map
    /// on each call, so edits to that map are lost.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, KeyboardAction> ActiveBindings => Bindings ?? new();

    public Dictionary<string, KeyboardAction> BindingsFor(string deviceName) =>
        DeviceBindings?.GetValueOrDefault(deviceName) ?? (deviceName == DeviceName ? ActiveBindings : new());

    public IReadOnlySet<string> IgnoredMessagesFor(string deviceName) =>
        DeviceIgnoredMessages?.GetValueOrDefault(deviceName)?.ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new();

    /// <summary>
    /// Once DeviceEnabled exists, a missing name gives false rather than the top-level fallback,
    /// because GetValueOrDefault on a bool map returns false, not null.
    /// </summary>
    public bool EnabledFor(string deviceName) =>
        DeviceEnabled?.GetValueOrDefault(deviceName) ?? (deviceName == DeviceName && Enabled);

    /// <summary>
    /// A device with no stored profile that doesn't match DeviceName gets "Automatic MIDI/HUI",
    /// which is normalized like a stored value.
    /// </summary>
    public string ProfileFor(string deviceName) =>
        ExternalControlProfiles.Normalize(DeviceProfiles?.GetValueOrDefault(deviceName) ?? (deviceName == DeviceName ? Profile : "Automatic MIDI/HUI"));

    public IReadOnlyList<ExternalModifierDefinition> ModifiersFor(string deviceName) =>
        DeviceModifiers?.GetValueOrDefault(deviceName) ?? [];
}

/// <summary>
/// The default input range of 0, 64 and 127 matches seven-bit MIDI values.
/// </summary>
public sealed record ContinuousControlBinding(
    string MessageKey,
    ContinuousControlTarget Target,
    int InputMinimum = 0,
    int InputCenter = 64,
    int InputMaximum = 127,
    bool Inverted = false,
    bool Relative = false,
    ExternalModifiers Modifiers = ExternalModifiers.None);
