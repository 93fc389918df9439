/*
 * Immutable records that describe an external device profile: message keys bound to keyboard
 * actions, message interpretations and continuous bindings, plus optional modifier names and
 * per-lane button and continuous controls.
 */
using System.Collections.Generic;
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

public sealed record ExternalModifierDefinition(ExternalModifiers Slot, string Name);

public sealed record LaneButtonControlBinding(string MessageKey, int Lane, LaneButtonControlTarget Target);

/// <summary>
/// Input defaults span 0 to 127 with 64 as the center, matching 7-bit MIDI values.
/// </summary>
public sealed record LaneContinuousControlBinding(
    string MessageKey,
    int Lane,
    LaneContinuousControlTarget Target,
    int InputMinimum = 0,
    int InputCenter = 64,
    int InputMaximum = 127,
    bool Inverted = false,
    bool Relative = false,
    ExternalModifiers Modifiers = ExternalModifiers.None);

/// <summary>
/// The last three lists default to null, so consumers must handle their absence.
/// </summary>
public sealed record ExternalDeviceProfileFile(
    int SchemaVersion,
    string Protocol,
    Dictionary<string, KeyboardAction> Bindings,
    Dictionary<string, MidiMessageInterpretation> Interpretations,
    List<ContinuousControlBinding> ContinuousBindings,
    List<ExternalModifierDefinition>? Modifiers = null,
    List<LaneButtonControlBinding>? LaneButtonBindings = null,
    List<LaneContinuousControlBinding>? LaneContinuousBindings = null);
