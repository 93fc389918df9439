/*
 * Turns raw MIDI and HUI messages into keyboard actions, lane commands or continuous values. Each
 * message first passes a few fixed filters and the HUI decoder. Continuous messages with a
 * matching binding are scaled and returned right away. Everything else becomes a named control
 * with a press, release or modifier meaning, and ProcessLogical resolves it against single, chord
 * and modifier bindings. That step relies on the held-control sets and modifier flags carried
 * between calls, so messages must be fed in arrival order, and Reset clears that state when the
 * stream restarts.
 */
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

/// <summary>
/// Routes raw MIDI/HUI input through an external profile and narrow action set.
/// </summary>
public sealed class ExternalControlProcessor
{
    /// <summary>
    /// Keys are single control names, "CHORD:" keys or modifier-qualified "HUI:" keys. A key
    /// carrying a "MIDI:" prefix also matches an entry stored without it.
    /// </summary>
    private readonly IReadOnlyDictionary<string, KeyboardAction> _bindings;
    /// <summary>
    /// Overrides the automatic classification. HUI entries are keyed by control name plus ":PRESS"
    /// or ":RELEASE", and plain MIDI entries by the message's ToString text.
    /// </summary>
    private readonly IReadOnlyDictionary<string, MidiMessageInterpretation> _interpretations;
    private readonly IReadOnlyList<ContinuousControlBinding> _continuous;
    /// <summary>
    /// Keyed case-insensitively by MessageKey; ToDictionary throws if two lane-button bindings
    /// share a key.
    /// </summary>
    private readonly IReadOnlyDictionary<string, LaneButtonControlBinding> _laneButtons;
    private readonly IReadOnlyList<LaneContinuousControlBinding> _laneContinuous;
    private readonly string _protocol;
    /// <summary>
    /// When set, each modifier press toggles its flag and releases are ignored, instead of the flag
    /// being held only while the button is down.
    /// </summary>
    private readonly bool _latchingModifiers;
    private readonly HuiDecoder _hui = new();
    /// <summary>
    /// Controls currently held down; chord keys are built from this whole set on each press.
    /// </summary>
    private readonly HashSet<string> _pressed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Single-control presses whose action is held back until release, because the control also
    /// appears in a chord binding.
    /// </summary>
    private readonly HashSet<string> _deferred = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Controls that took part in a fired chord; their releases must produce nothing.
    /// </summary>
    private readonly HashSet<string> _consumed = new(StringComparer.OrdinalIgnoreCase);
    private ExternalModifiers _modifiers;

    /// <summary>Create an external-control processor for a binding snapshot.</summary>
    public ExternalControlProcessor(
        IReadOnlyDictionary<string, KeyboardAction> bindings,
        IReadOnlyDictionary<string, MidiMessageInterpretation>? interpretations = null,
        IEnumerable<ContinuousControlBinding>? continuous = null,
        string protocol = "Automatic MIDI/HUI",
        bool latchingModifiers = false,
        IEnumerable<LaneButtonControlBinding>? laneButtons = null,
        IEnumerable<LaneContinuousControlBinding>? laneContinuous = null)
    {
        _bindings = bindings;
        _interpretations = interpretations ?? new Dictionary<string, MidiMessageInterpretation>();
        _continuous = (continuous ?? Array.Empty<ContinuousControlBinding>()).ToArray();
        _laneButtons = (laneButtons ?? Array.Empty<LaneButtonControlBinding>())
            .ToDictionary(static binding => binding.MessageKey, StringComparer.OrdinalIgnoreCase);
        _laneContinuous = (laneContinuous ?? Array.Empty<LaneContinuousControlBinding>()).ToArray();
        _protocol = ExternalControlProfiles.Normalize(protocol);
        _latchingModifiers = latchingModifiers;
    }

    /// <summary>Currently active physical controls.</summary>
    public IReadOnlyCollection<string> PressedControls => _pressed;
    /// <summary>Currently active external modifiers.</summary>
    public ExternalModifiers Modifiers => _modifiers;

    /// <summary>Process one raw MIDI/HUI message.</summary>
    public ExternalControlResult Process(MidiMessage message)
    {
        // This exact note-on is dropped before the HUI decoder or any other state sees it.
        if (message.Status == 0x90 && message.Data1 == 0 && message.Data2 == 127)
            return default;

        // The decoder sees every message that gets this far and keeps its own state between calls;
        // it yields an event only for complete HUI button changes.
        var hui = _hui.Process(message);
        // Controller 15 on any channel is discarded after the decoder has consumed it, so it never
        // reaches continuous or button handling.
        if (message.Command == 0xb0 && message.Data1 == 15)
            return default;

        string control;
        MidiMessageInterpretation interpretation;
        if (hui is { } huiEvent)
        {
            // For example, zone 0x0A and port 0x03 give "HUI:0A:03", and the override key becomes
            // "HUI:0A:03:PRESS".
            control = $"HUI:{huiEvent.Zone:X2}:{huiEvent.Port:X2}";
            var huiKey = control + ":" + (huiEvent.IsPress ? "PRESS" : "RELEASE");
            interpretation = _interpretations.GetValueOrDefault(huiKey, AutomaticHuiInterpretation(huiEvent));
            return ProcessLogical(control, interpretation);
        }

        // Controller 47 that did not complete a HUI event is also discarded.
        if (message.Command == 0xb0 && message.Data1 == 47)
            return default;

        // Lane bindings are checked first, so they win over a global continuous binding on the
        // same message.
        if (MidiContinuousMessage.TryRead(message, out var continuousKey, out var rawValue))
        {
            var laneBinding = FindContinuousBinding(_laneContinuous, continuousKey, message.BindingKey,
                static binding => binding.MessageKey, static binding => binding.Modifiers);
            if (laneBinding is not null)
            {
                var routedLaneValue = ApplyInputRange(rawValue, laneBinding);
                return new ExternalControlResult(
                    null,
                    LaneControl: new ExternalLaneControl(
                        laneBinding.Lane,
                        ContinuousTarget: laneBinding.Target),
                    Value: routedLaneValue,
                    IsRelative: laneBinding.Relative);
            }
        }

        // Reached only when no lane binding matched.
        if (MidiContinuousMessage.TryRead(message, out continuousKey, out rawValue))
        {
            var continuousBinding = FindContinuousBinding(_continuous, continuousKey, message.BindingKey,
                static binding => binding.MessageKey, static binding => binding.Modifiers);
            if (continuousBinding is not null)
            {
                var routedValue = ApplyInputRange(rawValue, continuousBinding);
                return new ExternalControlResult(
                    Action: null,
                    ContinuousTarget: continuousBinding.Target,
                    Value: routedValue,
                    IsRelative: continuousBinding.Relative);
            }
        }

        // Continuous messages without any binding fall through here and are treated as buttons.
        control = message.ToString();
        interpretation = _interpretations.GetValueOrDefault(control, AutomaticMidiInterpretation(message, _protocol));
        // Note-off is rewritten to note-on status on the same channel, so press and release share
        // one control name. For example, 0x82 with note 60 becomes "MIDI:92:3C".
        var pressStatus = message.Command == 0x80 ? (byte)(0x90 | message.Channel) : message.Status;
        return ProcessLogical($"MIDI:{pressStatus:X2}:{message.Data1:X2}", interpretation);
    }

    /// <summary>Release all physical-control and modifier state.</summary>
    public void Reset()
    {
        _hui.Reset();
        _pressed.Clear();
        _deferred.Clear();
        _consumed.Clear();
        _modifiers = ExternalModifiers.None;
    }

    /// <summary>Compose a canonical action-binding key from the currently held set.</summary>
    public static string ComposeBindingKey(IEnumerable<string> controls, ExternalModifiers modifiers)
    {
        // Duplicates are removed and names sorted, so the key does not depend on the order in
        // which controls were pressed.
        var physical = controls.Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Names always come out in the order CTRL, OPTION, SHIFT, ALT.
        var modifierNames = ModifierNames(modifiers).ToArray();
        // For example, "HUI:0A:03" with Ctrl and Shift active becomes "HUI:CTRL+SHIFT:0A:03".
        if (physical.Length == 1 && physical[0].StartsWith("HUI:", StringComparison.OrdinalIgnoreCase))
        {
            // HUI has one modifier port. Canonicalise any additional active
            // modifier flags into the single complete modifier token so
            // equivalent modifier order can never change their binding key.
            return modifierNames.Length == 0
                ? physical[0]
                : "HUI:" + string.Join('+', modifierNames) + ":" + physical[0][4..];
        }

        if (physical.Length == 1 && modifierNames.Length == 0)
            return physical[0];
        // For example, Shift with two notes gives "CHORD:SHIFT|MIDI:90:3C|MIDI:90:3E"; modifiers
        // always come before the sorted controls.
        return "CHORD:" + string.Join('|', modifierNames.Concat(physical));
    }

    private ExternalControlResult ProcessLogical(string control, MidiMessageInterpretation interpretation)
    {
        // Relies on enum order: anything ordered before ButtonPress returns nothing and leaves all
        // state untouched.
        if (interpretation < MidiMessageInterpretation.ButtonPress)
            return default;

        // Modifier buttons only change the flags and are never added to the held set.
        if (TryModifier(interpretation, out var modifier, out var press))
        {
            if (_latchingModifiers)
            {
                if (press) _modifiers ^= modifier;
            }
            else if (press) _modifiers |= modifier;
            else _modifiers &= ~modifier;
            // A modifier alone has no result.
            return default;
        }

        var isPress = interpretation == MidiMessageInterpretation.ButtonPress;
        var isRelease = interpretation == MidiMessageInterpretation.ButtonRelease;
        if (!isPress && !isRelease)
            return default;

        if (isPress)
        {
            _pressed.Add(control);
            var chordKey = ComposeBindingKey(_pressed, _modifiers);
            // A chord fires only with more than one control held or a modifier active. A lone
            // unmodified control is handled by the single-control path below.
            if (TryGetResult(chordKey, out var chordResult) && (_pressed.Count > 1 || _modifiers != ExternalModifiers.None))
            {
                // Every held control is marked consumed, so no release fires. Clearing them from
                // the deferred set cancels a single action that was waiting for its release.
                _consumed.UnionWith(_pressed);
                _deferred.ExceptWith(_pressed);
                return chordResult;
            }

            // Single bindings apply only when exactly one control is held; extra presses during a
            // non-matching chord produce nothing.
            if (_pressed.Count == 1 && TryGetResult(control, out var directResult))
            {
                // An unmodified control that appears in a chord binding waits for release, so
                // pressing a second button can still turn it into a chord. With a modifier active,
                // or with no chord use, it fires immediately.
                if (_modifiers == ExternalModifiers.None && ParticipatesInChord(control))
                    _deferred.Add(control);
                else
                    return directResult;
            }
            return default;
        }

        // Release path. Suppose A is bound alone and also in a chord with B. Pressing A defers it.
        // If B is then pressed, the chord fires and both releases are silent. If A is released
        // alone, A's own action fires now.
        _pressed.Remove(control);
        if (_consumed.Remove(control)) return default;
        if (_deferred.Remove(control) && TryGetResult(control, out var deferredResult)) return deferredResult;
        return default;
    }

    private T? FindContinuousBinding<T>(
        IReadOnlyList<T> bindings,
        string continuousKey,
        string bindingKey,
        Func<T, string> key,
        Func<T, ExternalModifiers> modifiers)
        where T : class
    {
        // A binding matches either the continuous key or the message's binding key. The query is
        // lazy and may be evaluated twice.
        var matching = bindings.Where(candidate => key(candidate).Equals(continuousKey, StringComparison.OrdinalIgnoreCase)
            || key(candidate).Equals(bindingKey, StringComparison.OrdinalIgnoreCase));
        // A binding whose modifiers equal the current flags is preferred, then one with no
        // modifiers. Within each, list order decides, and no match gives null.
        return matching.FirstOrDefault(candidate => modifiers(candidate) == _modifiers)
            ?? matching.FirstOrDefault(candidate => modifiers(candidate) == ExternalModifiers.None);
    }

    private bool TryGetResult(string key, out ExternalControlResult result)
    {
        // Keyboard actions take precedence over lane buttons bound to the same key.
        if (TryGetAction(key, out var action))
        {
            result = new ExternalControlResult(action);
            return true;
        }
        if (TryGetLaneButton(key, out var laneButton))
        {
            result = new ExternalControlResult(
                null,
                LaneControl: new ExternalLaneControl(laneButton.Lane, ButtonTarget: laneButton.Target));
            return true;
        }
        result = default;
        return false;
    }

    /// <summary>
    /// Falls back to the key with the "MIDI:" prefix removed, so "MIDI:90:3C" also finds a binding
    /// stored as "90:3C".
    /// </summary>
    private bool TryGetAction(string key, out KeyboardAction action)
        => _bindings.TryGetValue(key, out action)
            || (key.StartsWith("MIDI:", StringComparison.OrdinalIgnoreCase)
                && _bindings.TryGetValue(key[5..], out action));

    private bool TryGetLaneButton(string key, out LaneButtonControlBinding binding)
        => _laneButtons.TryGetValue(key, out binding)
            || (key.StartsWith("MIDI:", StringComparison.OrdinalIgnoreCase)
                && _laneButtons.TryGetValue(key[5..], out binding));

    /// <summary>
    /// A control counts as part of a chord when any "CHORD:" key contains its name, or when it is a
    /// HUI control with a differently keyed "HUI:" binding ending in the same zone and port. The
    /// checks cover both action and lane-button bindings.
    /// </summary>
    private bool ParticipatesInChord(string control)
        => _bindings.Keys.Any(key => key.StartsWith("CHORD:", StringComparison.OrdinalIgnoreCase) && key.Contains(control, StringComparison.OrdinalIgnoreCase))
            || (control.StartsWith("HUI:", StringComparison.OrdinalIgnoreCase)
                && _bindings.Keys.Any(key => key.StartsWith("HUI:", StringComparison.OrdinalIgnoreCase)
                    && key.EndsWith(control[4..], StringComparison.OrdinalIgnoreCase)
                    && !key.Equals(control, StringComparison.OrdinalIgnoreCase)))
            || _laneButtons.Keys.Any(key => key.StartsWith("CHORD:", StringComparison.OrdinalIgnoreCase) && key.Contains(control, StringComparison.OrdinalIgnoreCase))
            || (control.StartsWith("HUI:", StringComparison.OrdinalIgnoreCase)
                && _laneButtons.Keys.Any(key => key.StartsWith("HUI:", StringComparison.OrdinalIgnoreCase)
                    && key.EndsWith(control[4..], StringComparison.OrdinalIgnoreCase)
                    && !key.Equals(control, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// HUI modifier events map only to Ctrl, Option or Shift, and any other modifier change is
    /// ignored. Non-modifier events become a press or release.
    /// </summary>
    private static MidiMessageInterpretation AutomaticHuiInterpretation(HuiEvent hui)
        => hui.IsModifier
            ? hui.ModifierChanged switch
            {
                HuiModifiers.Ctrl => hui.IsPress ? MidiMessageInterpretation.CtrlPress : MidiMessageInterpretation.CtrlRelease,
                HuiModifiers.Option => hui.IsPress ? MidiMessageInterpretation.OptionPress : MidiMessageInterpretation.OptionRelease,
                HuiModifiers.Shift => hui.IsPress ? MidiMessageInterpretation.ShiftPress : MidiMessageInterpretation.ShiftRelease,
                _ => MidiMessageInterpretation.Ignore,
            }
            : hui.IsPress ? MidiMessageInterpretation.ButtonPress : MidiMessageInterpretation.ButtonRelease;

    /// <summary>Classify one MIDI message using a protocol profile's conventions.</summary>
    public static MidiMessageInterpretation AutomaticMidiInterpretation(MidiMessage message, string protocol)
    {
        var isOn = message.Command is 0x90 or 0xa0 && message.Data2 > 0;
        var isOff = message.Command == 0x80 || message.Command is 0x90 or 0xa0 && message.Data2 == 0;
        // Under the Mackie profile, notes 70, 71 and 72 act as Shift, Option and Ctrl. Every other
        // note or aftertouch message is a plain button.
        if (ExternalControlProfiles.Normalize(protocol) == "Mackie MCU Transport (Experimental)" && (isOn || isOff))
            return message.Data1 switch
            {
                70 => isOn ? MidiMessageInterpretation.ShiftPress : MidiMessageInterpretation.ShiftRelease,
                71 => isOn ? MidiMessageInterpretation.OptionPress : MidiMessageInterpretation.OptionRelease,
                72 => isOn ? MidiMessageInterpretation.CtrlPress : MidiMessageInterpretation.CtrlRelease,
                _ => isOn ? MidiMessageInterpretation.ButtonPress : MidiMessageInterpretation.ButtonRelease,
            };

        // Controllers count as pressed for any nonzero value and released at zero. Other commands,
        // such as pitch bend, are ignored.
        return message.Command switch
        {
            0x80 => MidiMessageInterpretation.ButtonRelease,
            0x90 => message.Data2 > 0 ? MidiMessageInterpretation.ButtonPress : MidiMessageInterpretation.ButtonRelease,
            0xa0 => message.Data2 > 0 ? MidiMessageInterpretation.ButtonPress : MidiMessageInterpretation.ButtonRelease,
            0xb0 => message.Data2 > 0 ? MidiMessageInterpretation.ButtonPress : MidiMessageInterpretation.ButtonRelease,
            _ => MidiMessageInterpretation.Ignore,
        };
    }

    /// <summary>Determine whether an interpretation is a modifier press/release.</summary>
    public static bool TryModifier(MidiMessageInterpretation interpretation, out ExternalModifiers modifier, out bool press)
    {
        (modifier, press) = interpretation switch
        {
            MidiMessageInterpretation.CtrlPress => (ExternalModifiers.Ctrl, true),
            MidiMessageInterpretation.CtrlRelease => (ExternalModifiers.Ctrl, false),
            MidiMessageInterpretation.OptionPress => (ExternalModifiers.Option, true),
            MidiMessageInterpretation.OptionRelease => (ExternalModifiers.Option, false),
            MidiMessageInterpretation.ShiftPress => (ExternalModifiers.Shift, true),
            MidiMessageInterpretation.ShiftRelease => (ExternalModifiers.Shift, false),
            MidiMessageInterpretation.AltPress => (ExternalModifiers.Alt, true),
            MidiMessageInterpretation.AltRelease => (ExternalModifiers.Alt, false),
            _ => (ExternalModifiers.None, false),
        };
        return modifier != ExternalModifiers.None;
    }

    private static IEnumerable<string> ModifierNames(ExternalModifiers modifiers)
    {
        if (modifiers.HasFlag(ExternalModifiers.Ctrl)) yield return "CTRL";
        if (modifiers.HasFlag(ExternalModifiers.Option)) yield return "OPTION";
        if (modifiers.HasFlag(ExternalModifiers.Shift)) yield return "SHIFT";
        if (modifiers.HasFlag(ExternalModifiers.Alt)) yield return "ALT";
    }

    private static int ApplyInputRange(int value, ContinuousControlBinding binding)
    {
        // Clamps, then mirrors within the range when inverted. With range 10..110 and inversion,
        // 30 gives 110 - 20 = 90, and 200 clamps to 110 and gives 10. Math.Clamp throws if the
        // minimum exceeds the maximum.
        var clamped = Math.Clamp(value, binding.InputMinimum, binding.InputMaximum);
        return binding.Inverted
            ? binding.InputMaximum - (clamped - binding.InputMinimum)
            : clamped;
    }

    private static int ApplyInputRange(int value, LaneContinuousControlBinding binding)
    {
        // Same mapping as the global overload. With range 0..127 inverted, 100 gives 27.
        var clamped = Math.Clamp(value, binding.InputMinimum, binding.InputMaximum);
        return binding.Inverted
            ? binding.InputMaximum - (clamped - binding.InputMinimum)
            : clamped;
    }
}
