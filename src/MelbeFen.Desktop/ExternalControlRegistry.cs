/*
 * Builds the fixed lists of actions and controls that an external controller can be learned onto,
 * each wrapped in a record that carries a display label. Button and continuous targets come from
 * the Pro keyboard action catalog and from every ContinuousControlTarget value, sorted by label
 * with a natural comparer. Per-lane targets are generated for eight lanes, numbered from 1 in
 * their labels. Labels use fixed wording for known members and otherwise split the enum name at
 * capitals.
 */
using MelbeFen.Core;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

internal sealed record DesktopExternalLearnTarget(
    string Label,
    KeyboardAction? Action = null,
    ContinuousControlTarget? ContinuousTarget = null,
    int? Lane = null,
    LaneButtonControlTarget? LaneButtonTarget = null,
    LaneContinuousControlTarget? LaneContinuousTarget = null)
{
    /// <summary>
    /// Only ContinuousTarget is checked, so a lane continuous entry reports false here;
    /// IsLaneTarget is what marks lane entries.
    /// </summary>
    public bool IsContinuous => ContinuousTarget is not null;
    public bool IsLaneTarget => Lane is not null;
}

internal static class DesktopExternalControlCatalog
{
    public static IReadOnlyList<DesktopExternalLearnTarget> ButtonTargets { get; } =
        KeyboardActionCatalog.For(ProductEdition.Pro)
            .Select(action => new DesktopExternalLearnTarget(ButtonLabel(action), Action: action))
            .OrderBy(target => target.Label, NaturalStringComparer.Instance)
            .ToArray();

    /// <summary>
    /// GetValues returns one entry per member name, so Distinct drops repeats when two names share
    /// a numeric value.
    /// </summary>
    public static IReadOnlyList<DesktopExternalLearnTarget> ContinuousTargets { get; } =
        Enum.GetValues<ContinuousControlTarget>().Distinct()
            .Select(target => new DesktopExternalLearnTarget(ContinuousLabel(target), ContinuousTarget: target))
            .OrderBy(target => target.Label, NaturalStringComparer.Instance)
            .ToArray();

    /// <summary>
    /// These lists are not sorted by label: they stay in lane order, then enum order, and lane 0 is
    /// labelled "Channel 1".
    /// </summary>
    public static IReadOnlyList<DesktopExternalLearnTarget> LaneButtonTargets { get; } =
        Enumerable.Range(0, 8).SelectMany(lane => Enum.GetValues<LaneButtonControlTarget>()
            .Select(target => new DesktopExternalLearnTarget(
                $"Channel {lane + 1}: {target.ToString().ToLowerInvariant()}",
                Lane: lane,
                LaneButtonTarget: target)))
        .ToArray();

    public static IReadOnlyList<DesktopExternalLearnTarget> LaneContinuousTargets { get; } =
        Enumerable.Range(0, 8).SelectMany(lane => Enum.GetValues<LaneContinuousControlTarget>()
            .Select(target => new DesktopExternalLearnTarget(
                $"Channel {lane + 1}: {target.ToString().ToLowerInvariant()}",
                Lane: lane,
                LaneContinuousTarget: target)))
        .ToArray();

    /// <summary>
    /// Actions without a fixed wording fall back to their enum name split into words.
    /// </summary>
    public static string ButtonLabel(KeyboardAction action) {
        return action switch {
            KeyboardAction.GlobalMute => "Global mute",
            KeyboardAction.GlobalSolo => "Global solo (Main lane)",
            KeyboardAction.TrackSelectPrevious => "Multitrack: select previous lane",
            KeyboardAction.TrackSelectNext => "Multitrack: select next lane",
            KeyboardAction.TrackMute => "Multitrack: selected lane mute",
            KeyboardAction.TrackSolo => "Multitrack: selected lane solo",
            KeyboardAction.ToggleGlobalAndSelectedTrack => "Toggle Global / selected-lane controls",
            _ => SplitName(action.ToString())
        };
    }

    public static string ContinuousLabel(ContinuousControlTarget target) {
        return target switch {
            ContinuousControlTarget.MasterVolume => "Global volume",
            ContinuousControlTarget.MasterPan => "Global pan",
            ContinuousControlTarget.TrackVolume => "Multitrack: selected lane volume",
            ContinuousControlTarget.TrackPan => "Multitrack: selected lane pan",
            ContinuousControlTarget.PitchSemitone => "Pitch semitones",
            ContinuousControlTarget.PitchCent => "Pitch cents",
            ContinuousControlTarget.ScrubAbsolute => "Scrub absolute",
            ContinuousControlTarget.ScrubRelative => "Scrub relative",
            _ => SplitName(target.ToString())
        };
    }

    /// <summary>
    /// The first character is kept as is, and every later capital becomes a space plus its
    /// lowercase form, so "ToggleGlobal" becomes "Toggle global" and "AB" becomes "A b".
    /// </summary>
    private static string SplitName(string value) {
        return string.Concat(value.Select((character, index) =>
            index > 0 && char.IsUpper(character) ? $" {char.ToLowerInvariant(character)}" : character.ToString()));
    }
}
