/*
 * Immutable record pairing one StemFileFormat with a list of file paths.
 */
namespace MelbeFen.Core;
public sealed record StemCacheSet(StemFileFormat Format,IReadOnlyList<string> Paths);
