/*
 * Checks moving the stem storage root in two ways. First through the main window's save path,
 * which must relocate a published stem set, record the new root in preferences and empty the old
 * folder. Second directly through the migration, which must refuse a destination nested in the
 * source and leave everything in place. Each test publishes a WAV set under a temporary root that
 * is removed on disposal.
 */
extern alias Pro;

using System.Reflection;
using Avalonia.Headless.XUnit;
using MelbeFen.Core;
using MelbeFen.Pro.Features;
using Pro::MelbeFen.Desktop;

namespace MelbeFen.Tests.Stems;

public sealed class StemStorageMigrationTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("melbefen-stem-move-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [AvaloniaFact]
    public async Task MovePublishesTheStemFolderAtTheDestinationAndRemovesTheOriginals()
    {
        var source = Path.Combine(_root, "old");
        var track = PublishStems(source);
        var destination = Path.Combine(_root, "new");
        var data = Directory.CreateDirectory(Path.Combine(_root, "data")).FullName;
        new DesktopPreferencesStore(data).Save(DesktopPreferences.Default with { StemStoragePath = source });

        // As Preferences' Save does with a new stem folder: the window moves the folders, saves the new root and completes.
        using var playback = new DesktopPlaybackService();
        // The window needs the headless UI set up by AvaloniaFact. Update discovery is given a
        // loopback base address.
        var window = new MainWindow(data, playback: playback,
            publicProUpdateDiscovery: new PublicProUpdateDiscovery(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }));
        // The save path is private, so it is reached by reflection. It is called with the window
        // as its first argument and preferences naming the new root, and it must return true.
        var save = typeof(MainWindow).GetMethod("SavePreferencesWithStorageMoveAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.True(await (Task<bool>)save.Invoke(window, [window, DesktopPreferences.Default with { StemStoragePath = destination }])!);

        Assert.Equal(destination, new DesktopPreferencesStore(data).Load().StemStoragePath);
        Assert.False(Directory.Exists(track) && Directory.EnumerateFiles(track, "*.wav").Any());
        var moved = StemCacheSets.Discover(Path.Combine(destination, Path.GetFileName(track)));
        Assert.NotNull(moved);
        // Each moved file still holds its own name, so contents travelled with their files.
        Assert.All(moved.Paths, path => Assert.Equal(Path.GetFileName(path), File.ReadAllText(path)));
        // Nothing but the track folder is left at the destination.
        Assert.Equal([Path.GetFileName(track)], Directory.EnumerateFileSystemEntries(destination).Select(Path.GetFileName));
    }

    [Fact]
    public async Task MoveRefusesADestinationInsideTheSource()
    {
        var source = Path.Combine(_root, "old");
        var track = PublishStems(source);

        await Assert.ThrowsAsync<IOException>(() => StemStorageMigration.MoveAsync(source, Path.Combine(source, "new"), CancellationToken.None));

        Assert.NotNull(StemCacheSets.Discover(track));
        // The refused move creates no folder inside the source.
        Assert.False(Directory.Exists(Path.Combine(source, "new")));
    }

    // A published WAV stem set in a track folder of the storage root; each file holds its own name.
    static string PublishStems(string root)
    {
        var track = Path.Combine(root, "song-0123456789AB");
        // A fresh job id gives a staging folder of its own.
        var job = Guid.NewGuid().ToString("N");
        var staging = StemCacheSets.CreateStaging(track, job);
        foreach (var name in StemCacheSets.Names) File.WriteAllText(Path.Combine(staging, name + ".wav"), name + ".wav");
        StemCacheSets.Publish(track, job, StemFileFormat.Wav, CancellationToken.None, () => { }, overwrite: false);
        // Staging is removed after publishing, so only the published set remains.
        StemJobFiles.CleanupStaging(track, job);
        return track;
    }
}
