namespace MelbeFen.Pro.Features;

/// <summary>Creation progress.</summary>
public sealed record StemCreationProgress(string Phase, int Completed, int Total);
