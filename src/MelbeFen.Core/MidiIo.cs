/*
 * Immutable descriptions of MIDI input and output devices: a numeric id, a name, and optional
 * identity details.
 */
namespace MelbeFen.Core;

public sealed record MidiInputDevice(
    uint Id,
    string Name,
    int? UniqueId = null,
    string? EntityName = null,
    string? DeviceName = null);

public sealed record MidiOutputDevice(
    uint Id,
    string Name,
    int? UniqueId = null,
    string? EntityName = null,
    string? DeviceName = null);
