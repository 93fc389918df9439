using MelbeFen.Core;
using MelbeFen.Pro.Features;

namespace MelbeFen.Tests.Stems;

public sealed class StemStorageMigrationTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("melbefen-stem-move-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task MovePublishesTheStemFolderAtTheDestination()
    {
        var source = Path.Combine(_root, "old");
        var track = PublishStems(source);
        var destination = Path.Combine(_root, "new");

        // As the preferences dialog does: move, save the new root, commit.
        using (var move = await StemStorageMigration.MoveAsync(source, destination, CancellationToken.None))
            move.Commit();

        var moved = StemCacheSets.Discover(Path.Combine(destination, Path.GetFileName(track)));
        Assert.NotNull(moved);
        Assert.All(moved.Paths, path => Assert.Equal(Path.GetFileName(path), File.ReadAllText(path)));
        Assert.Equal([Path.GetFileName(track)], Directory.EnumerateFileSystemEntries(destination).Select(Path.GetFileName));
    }

    [Fact]
    public async Task MoveRefusesADestinationInsideTheSource()
    {
        var source = Path.Combine(_root, "old");
        var track = PublishStems(source);

        await Assert.ThrowsAsync<IOException>(() => StemStorageMigration.MoveAsync(source, Path.Combine(source, "new"), CancellationToken.None));

        Assert.NotNull(StemCacheSets.Discover(track));
        Assert.False(Directory.Exists(Path.Combine(source, "new")));
    }

    // A published WAV stem set in a track folder of the storage root; each file holds its own name.
    static string PublishStems(string root)
    {
        var track = Path.Combine(root, "song-0123456789AB");
        var job = Guid.NewGuid().ToString("N");
        var staging = StemCacheSets.CreateStaging(track, job);
        foreach (var name in StemCacheSets.Names) File.WriteAllText(Path.Combine(staging, name + ".wav"), name + ".wav");
        StemCacheSets.Publish(track, job, StemFileFormat.Wav, CancellationToken.None, () => { }, overwrite: false);
        StemJobFiles.CleanupStaging(track, job);
        return track;
    }
}
