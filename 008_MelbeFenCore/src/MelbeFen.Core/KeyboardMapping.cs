namespace MelbeFen.Core;

public static class KeyboardMappingPresets
{
    public static IReadOnlyList<string> Names { get; } =
    [
        "MelbeFenoratory Pro Default",
        "Pro Tools Starter",
        "Cubase Starter",
        "Studio One Starter"
    ];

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

public sealed record KeyboardMappingDocument
{
    public const int CurrentSchemaVersion = 2;
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> Overrides { get; init; } = [];
}

public sealed record KeyboardMappingState(
    KeyboardMapping Mapping,
    IReadOnlyDictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> Overrides);

public static class KeyboardMappingPersistence
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static KeyboardMapping Load(string path, Func<string, bool> isValidKey) =>
        LoadState(path, isValidKey).Mapping;

    public static KeyboardMappingState LoadState(string path, Func<string, bool> isValidKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(isValidKey);
        try
        {
            if (!File.Exists(path)) return DefaultsState();
            KeyboardMappingDocument? document = System.Text.Json.JsonSerializer
                .Deserialize<KeyboardMappingDocument>(File.ReadAllText(path), JsonOptions);
            return document?.SchemaVersion == KeyboardMappingDocument.CurrentSchemaVersion
                ? new(CreateValidated(document.Overrides, isValidKey), document.Overrides)
                : DefaultsState();
        }
        catch (IOException) { return DefaultsState(); }
        catch (UnauthorizedAccessException) { return DefaultsState(); }
        catch (System.Text.Json.JsonException) { return DefaultsState(); }
        catch (ArgumentException) { return DefaultsState(); }
    }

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

    public static void Save(
        string path,
        IReadOnlyDictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> overrides,
        Func<string, bool> isValidKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        CreateValidated(overrides, isValidKey);
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        Directory.CreateDirectory(directory!);
        string temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(
            new KeyboardMappingDocument { Overrides = overrides.ToDictionary(pair => pair.Key, pair => pair.Value) },
            JsonOptions));
        File.Move(temporaryPath, path, overwrite: true);
    }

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

    private static KeyboardMappingState DefaultsState() =>
        new(KeyboardMapping.Defaults, new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>());
}
