using MelbeFen.Audio.SoundTouch;

namespace MelbeFen.Desktop;

/// <summary>
/// The audio route chosen in Preferences: the playback output and, for each recording source,
/// the device last chosen for it, so switching the source back restores that choice.
/// </summary>
internal sealed class AudioSourceSelectionState
{
    /// <summary>
    /// Remembered device per source. A stored null is a remembered choice, distinct from no entry.
    /// </summary>
    private readonly Dictionary<AudioSourceKind, string?> _inputs = [];

    public AudioSourceSelectionState(AudioDeviceConfiguration configuration) => Reset(configuration);

    public AudioDeviceConfiguration Configuration { get; private set; } = null!;

    public string? PlaybackOutputId => Configuration.OutputDeviceId;

    /// <summary>The device chosen for a source; output loopback defaults to the playback output.</summary>
    public string? InputId(AudioSourceKind kind) =>
        _inputs.TryGetValue(kind, out var id) ? id : kind == AudioSourceKind.CapturedOutput ? PlaybackOutputId : null;

    public void Reset(AudioDeviceConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        Configuration = configuration;
        // Entries for other sources are kept; only the configured source's device is overwritten.
        _inputs[configuration.SourceKind] = configuration.InputDeviceId;
    }

    public void SelectOutput(string? id) => SelectPlaybackOutput(id);

    public void SelectPlaybackOutput(string? id) => Configuration = Configuration with { OutputDeviceId = id };

    public void SelectInput(AudioSourceKind kind, string? id, bool isMac = false)
    {
        RequireSource(kind, isMac);
        _inputs[kind] = id;
        // A choice for an inactive source is remembered without changing the active route.
        if (kind == Configuration.SourceKind) Configuration = Configuration with { InputDeviceId = id };
    }

    /// <summary>Switches the recording source; macOS records from input devices only.</summary>
    public void SwitchSource(AudioSourceKind kind, bool isMac)
    {
        RequireSource(kind, isMac);
        // Switching back to a source restores the device last chosen for it.
        Configuration = Configuration with { SourceKind = kind, InputDeviceId = InputId(kind) };
    }

    /// <summary>Switches between mono and stereo recording (on macOS from an input); an invalid result leaves the route unchanged.</summary>
    public void SwitchChannelMode(bool mono, bool isMac)
    {
        if (isMac && Configuration.SourceKind != AudioSourceKind.Input) SwitchSource(AudioSourceKind.Input, isMac);
        Configuration = (Configuration with { ChannelMode = mono ? RecordingChannelMode.Mono : RecordingChannelMode.Stereo }).Validate();
    }

    /// <summary>Endpoint ids as the Windows audio APIs spell them: the same endpoint's GUID text may come in either case.</summary>
    public static IReadOnlyList<string> EndpointIdAliases(IEnumerable<string> ids) =>
        ids.SelectMany(id => new[] { id, id.ToLowerInvariant(), id.ToUpperInvariant() }).Distinct(StringComparer.Ordinal).ToArray();

    private static void RequireSource(AudioSourceKind kind, bool isMac)
    {
        if (isMac && kind != AudioSourceKind.Input)
            throw new ArgumentException("macOS records from an input device.", nameof(kind));
    }
}

/// <summary>Orders device lists the way Preferences shows them: by name, then id.</summary>
internal static class AudioDeviceOrdering
{
    public static AudioDeviceCatalogSnapshot Order(AudioDeviceCatalogSnapshot catalog) => catalog with
    {
        Outputs = Sorted(catalog.Outputs),
        Inputs = Sorted(catalog.Inputs),
        AsioDrivers = catalog.AsioDrivers.OrderBy(driver => driver.Name, NaturalStringComparer.Instance).ToArray()
    };

    private static AudioDeviceDescriptor[] Sorted(IEnumerable<AudioDeviceDescriptor> devices) => devices
        .OrderBy(device => device.Name, NaturalStringComparer.Instance).ThenBy(device => device.Id, StringComparer.Ordinal).ToArray();
}
