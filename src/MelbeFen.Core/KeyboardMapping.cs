/*
 * Keyboard shortcuts are held per action as lists of gestures, with JSON load, import and save,
 * and a reverse index from gesture to action. A KeyboardMapping starts from a fixed default table,
 * replaces whole entries with user overrides, and rejects any gesture that would serve two
 * different actions. KeyboardMappingPersistence checks overrides (defined action, at most two
 * gestures, key accepted by the caller's predicate) before building a mapping or writing a file.
 * LoadState falls back to the Pro defaults with no overrides whenever reading or checking fails.
 * Import throws in those cases instead. Presets are override dictionaries that cover only four
 * transport actions.
 */
namespace MelbeFen.Core;

public static class KeyboardMappingPresets
{
    /// <summary>
    /// The first name has no case in Get, so it yields an empty override set, which means plain Pro
    /// defaults once applied.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } =
    [
        "MelbeFenoratory Pro Default",
        "Pro Tools Starter",
        "Cubase Starter",
        "Studio One Starter"
    ];

    /// <summary>
    /// Matching is exact and case-sensitive; any unlisted name, including the Pro default name,
    /// returns an empty dictionary rather than throwing.
    /// </summary>
    public static IReadOnlyDictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> Get(string name)
    {
        return name switch
        {
            "Pro Tools Starter" => new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>
            {
                [KeyboardAction.PlayPause] = [new KeyboardGesture("Space"), new KeyboardGesture("NumPad0")],
                [KeyboardAction.SeekBeginning] = [new KeyboardGesture("F9")],
                [KeyboardAction.PreviousTrack] = [new KeyboardGesture("Up", Ctrl: true)],
                [KeyboardAction.NextTrack] = [new KeyboardGesture("Down", Ctrl: true)]
            },
            "Cubase Starter" => new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>
            {
                [KeyboardAction.PlayPause] = [new KeyboardGesture("Space"), new KeyboardGesture("F12")],
                [KeyboardAction.SeekBeginning] = [new KeyboardGesture("F9")],
                [KeyboardAction.PreviousTrack] = [new KeyboardGesture("PageUp", Shift: true)],
                [KeyboardAction.NextTrack] = [new KeyboardGesture("PageDown", Shift: true)]
            },
            "Studio One Starter" => new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>
            {
                [KeyboardAction.PlayPause] = [new KeyboardGesture("Space"), new KeyboardGesture("NumPad0")],
                [KeyboardAction.SeekBeginning] = [new KeyboardGesture("Home")],
                [KeyboardAction.PreviousTrack] = [new KeyboardGesture("PageUp", Ctrl: true)],
                [KeyboardAction.NextTrack] = [new KeyboardGesture("PageDown", Ctrl: true)]
            },
            _ => []
        };
    }
}

/// <summary>
/// SchemaVersion defaults to CurrentSchemaVersion, so every document Save writes carries the
/// current version, and readers reject any other number.
/// </summary>
public sealed record KeyboardMappingDocument
{
    public const int CurrentSchemaVersion = 2;
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> Overrides { get; init; } = [];
}

/// <summary>
/// Keeps the raw override dictionary beside the built mapping, because the mapping alone cannot
/// tell which entries differ from the defaults; Save takes the overrides, not the mapping.
/// </summary>
public sealed record KeyboardMappingState(
    KeyboardMapping Mapping,
    IReadOnlyDictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> Overrides);

public static class KeyboardMappingPersistence
{
    /// <summary>
    /// One shared options instance with indented output is used for both reading and writing.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static KeyboardMapping Load(string path, Func<string, bool> isValidKey) =>
        LoadState(path, isValidKey).Mapping;

    /// <summary>
    /// Null or blank path and a null predicate throw before the try block; every failure after that
    /// returns defaults, not an exception.
    /// </summary>
    public static KeyboardMappingState LoadState(string path, Func<string, bool> isValidKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(isValidKey);
        try
        {
            // A missing file is a normal first run and gives defaults with an empty override set.
            if (!File.Exists(path)) return DefaultsState();
            KeyboardMappingDocument? document = System.Text.Json.JsonSerializer
                .Deserialize<KeyboardMappingDocument>(File.ReadAllText(path), JsonOptions);
            // A null document (JSON "null") or any schema number other than 2 falls to defaults. A
            // null Overrides property or a failed check in CreateValidated raises
            // ArgumentException (ArgumentNullException derives from it), which the last catch
            // turns into defaults.
            return document?.SchemaVersion == KeyboardMappingDocument.CurrentSchemaVersion
                ? new(CreateValidated(document.Overrides, isValidKey), document.Overrides)
                : DefaultsState();
        }
        catch (IOException) { return DefaultsState(); }
        catch (UnauthorizedAccessException) { return DefaultsState(); }
        catch (System.Text.Json.JsonException) { return DefaultsState(); }
        catch (ArgumentException) { return DefaultsState(); }
    }

    /// <summary>
    /// Unlike LoadState, nothing is caught: a missing file, bad JSON, an empty document, a wrong
    /// schema or failed checks all reach the caller as exceptions.
    /// </summary>
    public static KeyboardMappingState Import(string path, Func<string, bool> isValidKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        KeyboardMappingDocument document = System.Text.Json.JsonSerializer
            .Deserialize<KeyboardMappingDocument>(File.ReadAllText(path), JsonOptions)
            ?? throw new System.Text.Json.JsonException("Keyboard mapping document is empty.");
        if (document.SchemaVersion != KeyboardMappingDocument.CurrentSchemaVersion)
            throw new System.Text.Json.JsonException(
                $"Unsupported keyboard mapping schema {document.SchemaVersion}.");
        return new(CreateValidated(document.Overrides, isValidKey), document.Overrides);
    }

    /// <summary>
    /// Checks the overrides first, then writes a temporary file and moves it over the target.
    /// Invalid input therefore never touches the disk, and the target holds either the old or the
    /// new complete document.
    /// </summary>
    public static void Save(
        string path,
        IReadOnlyDictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> overrides,
        Func<string, bool> isValidKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The result is discarded; the call exists only for its exceptions, including the
        // duplicate-gesture check inside the mapping constructor.
        CreateValidated(overrides, isValidKey);
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        Directory.CreateDirectory(directory!);
        // The temporary file sits beside the target, so the move stays within one directory.
        string temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(
            new KeyboardMappingDocument { Overrides = overrides.ToDictionary(pair => pair.Key, pair => pair.Value) },
            JsonOptions));
        File.Move(temporaryPath, path, overwrite: true);
    }

    /// <summary>
    /// Rejects undefined enum values, null gesture lists, lists longer than two and keys the
    /// predicate refuses. WithOverrides then rejects blank keys and gestures shared by two actions.
    /// </summary>
    private static KeyboardMapping CreateValidated(
        IReadOnlyDictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> overrides,
        Func<string, bool> isValidKey)
    {
        ArgumentNullException.ThrowIfNull(overrides);
        ArgumentNullException.ThrowIfNull(isValidKey);
        if (overrides.Any(pair =>
            !Enum.IsDefined(pair.Key) ||
            pair.Value is null ||
            pair.Value.Count > 2 ||
            pair.Value.Any(gesture => !isValidKey(gesture.Key))))
            throw new ArgumentException("Keyboard mapping contains an invalid action or key.", nameof(overrides));
        return KeyboardMapping.WithOverrides(overrides);
    }

    /// <summary>
    /// A fresh empty dictionary each call, so callers never share an override set through the
    /// fallback.
    /// </summary>
    private static KeyboardMappingState DefaultsState() =>
        new(KeyboardMapping.Defaults, new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>());
}

public sealed class KeyboardMapping
{
    /// <summary>
    /// The Pro table is the base for Defaults and for every WithOverrides result. Within it,
    /// gestures that differ only in modifiers, such as "O" and Ctrl+"O", are separate entries and
    /// do not conflict.
    /// </summary>
    private static readonly IReadOnlyDictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> ProDefaults =
        new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>
        {
            [KeyboardAction.PlayPause] = [new KeyboardGesture("Space")],
            [KeyboardAction.SeekBeginning] = [new KeyboardGesture("Home")],
            [KeyboardAction.PreviousTrack] = [new KeyboardGesture("PageUp")],
            [KeyboardAction.NextTrack] = [new KeyboardGesture("PageDown")],
            [KeyboardAction.AddAudio] = [new KeyboardGesture("O", Ctrl: true)],
            [KeyboardAction.OpenPlaylist] = [new KeyboardGesture("O", Ctrl: true, Shift: true)],
            [KeyboardAction.AddPlaylist] = [new KeyboardGesture("O", Ctrl: true, Alt: true)],
            [KeyboardAction.SelectAllTracks] = [new KeyboardGesture("A", Ctrl: true)],
            [KeyboardAction.ChangeNudge] = [new KeyboardGesture("N")],
            [KeyboardAction.SeekBackSmall] = [new KeyboardGesture("Left")],
            [KeyboardAction.SeekForwardSmall] = [new KeyboardGesture("Right")],
            [KeyboardAction.SeekBackLarge] = [new KeyboardGesture("Left", Shift: true)],
            [KeyboardAction.SeekForwardLarge] = [new KeyboardGesture("Right", Shift: true)],
            [KeyboardAction.IncreasePitch] = [new KeyboardGesture("Up", Shift: true)],
            [KeyboardAction.DecreasePitch] = [new KeyboardGesture("Down", Shift: true)],
            [KeyboardAction.IncreaseCents] = [new KeyboardGesture("Up", Alt: true)],
            [KeyboardAction.DecreaseCents] = [new KeyboardGesture("Down", Alt: true)],
            [KeyboardAction.IncreaseSpeed] = [new KeyboardGesture("OemPlus")],
            [KeyboardAction.DecreaseSpeed] = [new KeyboardGesture("OemMinus")],
            [KeyboardAction.IncreaseSpeedFast] = [new KeyboardGesture("OemPlus", Shift: true)],
            [KeyboardAction.DecreaseSpeedFast] = [new KeyboardGesture("OemMinus", Shift: true)],
            [KeyboardAction.SetLoopStart] = [new KeyboardGesture("I")],
            [KeyboardAction.SetLoopEnd] = [new KeyboardGesture("O")],
            [KeyboardAction.ToggleLoop] = [new KeyboardGesture("L")],
            [KeyboardAction.ClearLoop] = [new KeyboardGesture("L", Shift: true)],
            [KeyboardAction.ResetSpeed] = [new KeyboardGesture("S", Shift: true)],
            [KeyboardAction.ResetPitch] = [new KeyboardGesture("P", Shift: true)],
            [KeyboardAction.PlayFromStart] = [new KeyboardGesture("Space", Shift: true)],
            [KeyboardAction.PlayFromLoopStart] = [new KeyboardGesture("I", Shift: true)],
            [KeyboardAction.ToggleRecording] = [new KeyboardGesture("R")],
            [KeyboardAction.StopTransport] = [new KeyboardGesture("S")],
            [KeyboardAction.UndoRecording] = [new KeyboardGesture("Z", Ctrl: true)],
            [KeyboardAction.RedoRecording] = [new KeyboardGesture("Z", Ctrl: true, Shift: true), new KeyboardGesture("Y", Ctrl: true)],
            [KeyboardAction.GlobalMute] = [new KeyboardGesture("M")],
            [KeyboardAction.GlobalSolo] = [new KeyboardGesture("M", Shift: true)],
            [KeyboardAction.TrackSelectPrevious] = [new KeyboardGesture("Up", Ctrl: true, Alt: true)],
            [KeyboardAction.TrackSelectNext] = [new KeyboardGesture("Down", Ctrl: true, Alt: true)],
            [KeyboardAction.TrackMute] = [new KeyboardGesture("M", Alt: true)],
            [KeyboardAction.TrackSolo] = [new KeyboardGesture("S", Alt: true)],
            [KeyboardAction.ToggleGlobalAndSelectedTrack] = [new KeyboardGesture("T", Alt: true)]
        };

    /// <summary>
    /// This table is used only by FreeMapping. Overrides are never layered on it, because
    /// WithOverrides always starts from ProDefaults.
    /// </summary>
    private static readonly IReadOnlyDictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> FreeDefaults =
        new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>
        {
            [KeyboardAction.OpenFile] = [new KeyboardGesture("O", Ctrl: true)],
            [KeyboardAction.PlayPause] = [new KeyboardGesture("Space")],
            [KeyboardAction.Stop] = [new KeyboardGesture("S")],
            [KeyboardAction.ReturnToStart] = [new KeyboardGesture("Home")],
            [KeyboardAction.NudgeBackSmall] = [new KeyboardGesture("Left")],
            [KeyboardAction.NudgeForwardSmall] = [new KeyboardGesture("Right")],
            [KeyboardAction.NudgeBackLarge] = [new KeyboardGesture("Left", Shift: true)],
            [KeyboardAction.NudgeForwardLarge] = [new KeyboardGesture("Right", Shift: true)],
            [KeyboardAction.SpeedDownSmall] = [new KeyboardGesture("OemMinus")],
            [KeyboardAction.SpeedUpSmall] = [new KeyboardGesture("OemPlus")],
            [KeyboardAction.SpeedDownLarge] = [new KeyboardGesture("OemMinus", Shift: true)],
            [KeyboardAction.SpeedUpLarge] = [new KeyboardGesture("OemPlus", Shift: true)],
            [KeyboardAction.PitchDown] = [new KeyboardGesture("Down")],
            [KeyboardAction.PitchUp] = [new KeyboardGesture("Up")],
            [KeyboardAction.ResetSpeed] = [new KeyboardGesture("S", Shift: true)],
            [KeyboardAction.ResetPitch] = [new KeyboardGesture("P", Shift: true)],
            [KeyboardAction.SetLoopStart] = [new KeyboardGesture("I")],
            [KeyboardAction.SetLoopEnd] = [new KeyboardGesture("O")],
            [KeyboardAction.ToggleLoop] = [new KeyboardGesture("L")],
            [KeyboardAction.ClearLoop] = [new KeyboardGesture("L", Shift: true)],
            [KeyboardAction.PlayFromLoopStart] = [new KeyboardGesture("I", Shift: true)],
            [KeyboardAction.ReturnToLoopStart] = [new KeyboardGesture("Home", Shift: true)]
        };

    /// <summary>
    /// Action to gestures, after overrides; a cleared action maps to an empty array.
    /// </summary>
    private readonly Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> _gestures;
    /// <summary>
    /// The reverse index that TryResolve reads. Its keys depend on how KeyboardGesture compares for
    /// equality.
    /// </summary>
    private readonly Dictionary<KeyboardGesture, KeyboardAction> _actions = [];

    private KeyboardMapping(
        IReadOnlyDictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> defaults,
        IReadOnlyDictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> overrides)
    {
        // The default lists are shared as they are, while override lists are copied with ToArray,
        // so a caller changing its list later does not alter the mapping.
        _gestures = defaults.ToDictionary(pair => pair.Key, pair => pair.Value);
        foreach (var pair in overrides)
        {
            // An override replaces the whole entry, not single gestures, and a null list clears
            // the action.
            _gestures[pair.Key] = pair.Value?.ToArray() ?? [];
        }
        foreach (var pair in _gestures)
        {
            foreach (var gesture in pair.Value)
            {
                if (string.IsNullOrWhiteSpace(gesture.Key))
                    throw new ArgumentException($"{pair.Key} has a shortcut without a key.", nameof(overrides));
                // The same gesture listed twice under one action is allowed. Under two actions it
                // throws: overriding PlayPause with Ctrl+O conflicts with AddAudio unless AddAudio
                // is overridden too.
                if (_actions.TryGetValue(gesture, out var other) && other != pair.Key)
                    throw new ArgumentException($"{gesture.Key} is assigned to both {other} and {pair.Key}.", nameof(overrides));
                _actions[gesture] = pair.Key;
            }
        }
    }

    /// <summary>The MelbeFenoratory Pro default shortcuts.</summary>
    public static KeyboardMapping Defaults { get; } = new(ProDefaults, new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>());

    /// <summary>
    /// Static initializers run in text order, so both default tables exist before this and Defaults
    /// are built; moving these above the tables would pass null into the constructor.
    /// </summary>
    private static KeyboardMapping FreeMapping { get; } = new(FreeDefaults, new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>());

    /// <summary>
    /// Any edition other than Free gets the Pro mapping. Both results are built once and shared.
    /// </summary>
    public static KeyboardMapping DefaultsFor(ProductEdition edition) =>
        edition == ProductEdition.Free ? FreeMapping : Defaults;

    /// <summary>Pro defaults with the given actions replaced; an empty list clears an action. Throws <see cref="ArgumentException"/> when one gesture would serve two actions.</summary>
    public static KeyboardMapping WithOverrides(IReadOnlyDictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> overrides)
    {
        ArgumentNullException.ThrowIfNull(overrides);
        // Overrides for actions missing from ProDefaults are added as new entries.
        return new(ProDefaults, overrides);
    }

    /// <summary>
    /// An action with no entry returns an empty list, the same as a cleared one.
    /// </summary>
    public IReadOnlyList<KeyboardGesture> GesturesFor(KeyboardAction action) =>
        _gestures.TryGetValue(action, out var gestures) ? gestures : [];

    /// <summary>
    /// Returns false and the default action value when no action owns the gesture.
    /// </summary>
    public bool TryResolve(KeyboardGesture gesture, out KeyboardAction action) =>
        _actions.TryGetValue(gesture, out action);
}
