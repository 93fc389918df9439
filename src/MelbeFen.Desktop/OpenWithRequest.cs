using MelbeFen.Core;

namespace MelbeFen.Desktop;

/// <summary>One batch of files handed to the program by its command line or by the operating system.</summary>
internal sealed record OpenWithRequest(Guid Id, string[] Paths, bool IsPlaylist)
{
    internal const int MaximumPaths = 256;

    internal static bool IsAudioPath(string path) => MainWindow.AudioExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Resolves the arguments against <paramref name="workingDirectory"/> (the current directory when null).
    /// A single playlist becomes a playlist request; otherwise only audio files are kept.
    /// </summary>
    internal static OpenWithRequest Create(IEnumerable<string> arguments, string? workingDirectory)
    {
        // Arguments starting with "--" are options, not paths. Taking one more than the limit
        // detects an oversized batch without enumerating the whole sequence.
        var candidates = arguments.Where(argument => !string.IsNullOrWhiteSpace(argument) && !argument.StartsWith("--", StringComparison.Ordinal))
            .Take(MaximumPaths + 1)
            .ToArray();
        if (candidates.Length > MaximumPaths)
            throw new InvalidDataException($"At most {MaximumPaths} files can be opened at once.");
        var baseDirectory = workingDirectory ?? Environment.CurrentDirectory;
        // Relative arguments resolve against the base directory; Path.Combine leaves absolute ones
        // unchanged.
        var paths = candidates.Select(argument => Path.GetFullPath(Path.Combine(baseDirectory, argument))).ToArray();
        // A playlist is treated as a playlist only when it is the sole path. In a larger batch it
        // is kept only if IsAudioPath accepts it.
        if (paths.Length == 1 && MainWindow.IsPlaylist(paths[0]))
            return new OpenWithRequest(Guid.NewGuid(), paths, true);
        // Duplicates are removed using file-system path rules, and each call gets a new Id.
        return new OpenWithRequest(Guid.NewGuid(), paths.Where(IsAudioPath).Distinct(FileSystemPathComparer.Instance).ToArray(), false);
    }
}
