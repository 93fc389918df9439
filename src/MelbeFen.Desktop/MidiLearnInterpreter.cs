/*
 * Turns one incoming MIDI message, optionally already decoded as a HUI event, into either a button
 * binding key or a change to the held modifier set. Both paths use the interpretation stored under
 * the message's string form when there is one. Otherwise they ask ExternalControlProcessor for an
 * automatic interpretation for the given profile.
 */
using System.Collections.Generic;
using MelbeFen.Core;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

/// <summary>Shared abstract interpretation for either real MIDI or HUI input.</summary>
internal static class MidiLearnInterpreter
{
    /// <summary>
    /// Returns the composed binding key for a press/trigger, or null for everything else.
    /// </summary>
    public static string? ButtonKey(
        MidiMessage message,
        HuiEvent? hui,
        IReadOnlyDictionary<string, MidiMessageInterpretation>? interpretations,
        string profile,
        ExternalModifiers activeModifiers = ExternalModifiers.None)
    {
        // A non-modifier HUI press becomes a key built from its zone and port in two-digit hex. It
        // carries the HUI event's own modifiers, not activeModifiers.
        if (hui is { IsPress: true, IsModifier: false } huiPress)
            return ExternalControlProcessor.ComposeBindingKey([$"HUI:{huiPress.Zone:X2}:{huiPress.Port:X2}"], ToExternalModifiers(huiPress.Modifiers));
        // Controller messages 0x0F and 0x2F never produce a key, even when no HUI event was
        // decoded from them.
        if (message.Command == 0xB0 && (message.Data1 is 0x0F or 0x2F))
            return null;
        if (hui is null && message.Command is not (0x80 or 0x90 or 0xA0 or 0xB0)) return null;
        var interpretation = interpretations?.GetValueOrDefault(message.ToString()) ?? MidiMessageInterpretation.Default;
        if (interpretation == MidiMessageInterpretation.Default)
            interpretation = ExternalControlProcessor.AutomaticMidiInterpretation(message, profile);
        if (interpretation != MidiMessageInterpretation.Trigger) return null;
        // Note-off is rewritten as note-on on the same channel. For example, 0x83 and 0x93 for the
        // same note both yield a MIDI:93 key, so press and release bind alike.
        var status = message.Command == 0x80 ? (byte)(0x90 | message.Channel) : message.Status;
        return ExternalControlProcessor.ComposeBindingKey([$"MIDI:{status:X2}:{message.Data1:X2}"], activeModifiers);
    }

    public static bool TryUpdateModifiers(
        MidiMessage message,
        HuiEvent? hui,
        IReadOnlyDictionary<string, MidiMessageInterpretation>? interpretations,
        string profile,
        bool latching,
        ExternalModifiers current,
        out ExternalModifiers updated)
    {
        updated = current;
        if (hui is { IsModifier: true } huiModifier)
        {
            updated = ToExternalModifiers(huiModifier.Modifiers);
            return true;
        }
        if (hui is not null) return false;
        var interpretation = interpretations?.GetValueOrDefault(message.ToString()) ?? MidiMessageInterpretation.Default;
        if (interpretation == MidiMessageInterpretation.Default)
            interpretation = ExternalControlProcessor.AutomaticMidiInterpretation(message, profile);
        if (!ExternalControlProcessor.TryModifier(interpretation, out var modifier, out var engaged)) return false;
        // Latching toggles the modifier on each engage and ignores release, so a second Shift
        // engage clears Shift. Momentary mode sets the modifier on engage and clears it on
        // release.
        if (latching)
        {
            if (engaged) updated ^= modifier;
        }
        else if (engaged) updated |= modifier;
        else updated &= ~modifier;
        return true;
    }

    private static ExternalModifiers ToExternalModifiers(HuiModifiers modifiers) =>
        (modifiers.HasFlag(HuiModifiers.Shift) ? ExternalModifiers.Shift : ExternalModifiers.None) |
        (modifiers.HasFlag(HuiModifiers.Control) ? ExternalModifiers.Control : ExternalModifiers.None) |
        (modifiers.HasFlag(HuiModifiers.Alternate) ? ExternalModifiers.Alternate : ExternalModifiers.None);
}
