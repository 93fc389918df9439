/*
 * A loop span in which start must be at or after zero and end strictly after start. A start nudged
 * below zero is clamped to zero, but any nudge that leaves end at or before start still throws.
 */
namespace MelbeFen.Core;

public readonly record struct LoopRegion(TimeSpan Start, TimeSpan End)
{
    public TimeSpan Duration => End - Start;

    public static LoopRegion Create(TimeSpan start, TimeSpan end)
    {
        if (start < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(start));
        if (end <= start) throw new ArgumentException("Loop end must be later than loop start.", nameof(end));
        return new(start, end);
    }

    public LoopRegion NudgeStart(TimeSpan amount) =>
        Create(TimeSpan.FromTicks(Math.Max(0, (Start + amount).Ticks)), End);

    public LoopRegion NudgeEnd(TimeSpan amount) => Create(Start, End + amount);
}
