/*
 * Exercises the core rules for the bundled ffmpeg runtime, keyboard shortcut files and stem caches
 * on real temporary folders. Runtime tests build a fake runtime folder, a shell script plus a
 * manifest carrying its SHA-256, and open it either intact or after one change that must be
 * refused. Keyboard tests round-trip override files through save and load and check that any
 * unusable file falls back to the shared defaults. Stem tests write six-lane sets and cover
 * discovery, publication with its committed manifest, destination policies and the process-wide
 * publication lock.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using MelbeFen.Core;

namespace MelbeFen.Tests.Core;

/// <summary>
/// Each instance creates a fresh temporary folder. Dispose ignores IOException, so a failed delete
/// does not fail the test that used the folder.
/// </summary>
public sealed class TemporaryFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("melbefen-core-").FullName;
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

public sealed class ApprovedFfmpegRuntimeTests
{
    // Builds <app>/ffmpeg/{ffmpeg, runtime-manifest.json} the way the build lays out the bundled runtime.
    private static void Build(string application, string runtimeIdentifier = "linux-x64", string version = ApprovedFfmpegRuntime.Version)
    {
        var directory = Directory.CreateDirectory(Path.Combine(application, "ffmpeg")).FullName;
        var executable = Path.Combine(directory, "ffmpeg");
        // The executable is a two-line shell script that passes its arguments on to the system
        // ffmpeg, so its hash is fixed by this text.
        File.WriteAllText(executable, "#!/bin/sh\nexec /usr/bin/ffmpeg \"$@\"\n");
        // The manifest records the lowercase hex SHA-256 of exactly these bytes.
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(executable))).ToLowerInvariant();
        // The JSON is serialized without indentation, so it begins with {"schemaVersion":1, and
        // the duplicate-property case depends on that exact text.
        File.WriteAllText(Path.Combine(directory, ApprovedFfmpegRuntime.ManifestName), JsonSerializer.Serialize(new
        {
            schemaVersion = 1, runtimeIdentifier, ffmpegVersion = version, files = new[] { new { name = "ffmpeg", sha256 = sha } }
        }));
    }

    [Theory]
    [InlineData("linux-x64")]
    [InlineData("linux-arm64")]
    [InlineData("osx-arm64")]
    public void ApprovedRuntimeFolderOpensAndHoldsItsFiles(string runtimeIdentifier)
    {
        using var app = new TemporaryFolder();
        Build(app.Path, runtimeIdentifier);
        using var lease = ApprovedFfmpegRuntime.Open(app.Path, runtimeIdentifier);
        Assert.Equal(Path.Combine(app.Path, "ffmpeg", "ffmpeg"), lease.ExecutablePath);
        var file = Assert.Single(lease.Files);
        Assert.Equal("ffmpeg", file.Name);
        // The assert expects the lease to report the hash as uppercase hex, unlike the lowercase
        // manifest entry. The manifest digest is 64 hex characters, the 32 bytes of a SHA-256.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(lease.ExecutablePath))), file.Sha256);
        Assert.Equal(64, lease.ManifestSha256.Length);
    }

    [Theory]
    [InlineData("changed file")]
    [InlineData("extra file")]
    [InlineData("symbolic link")]
    [InlineData("wrong version")]
    [InlineData("manifest for another platform")]
    [InlineData("unknown platform")]
    [InlineData("duplicate manifest property")]
    [InlineData("missing manifest")]
    public void AnyDepartureFromTheApprovedRuntimeIsRefused(string change)
    {
        using var app = new TemporaryFolder();
        var rid = "linux-x64";
        // Two cases change only what Build writes: a different version string, or a manifest for
        // linux-arm64 that is then opened as linux-x64.
        Build(app.Path, version: change == "wrong version" ? "8.1.2" : ApprovedFfmpegRuntime.Version,
            runtimeIdentifier: change == "manifest for another platform" ? "linux-arm64" : rid);
        var directory = Path.Combine(app.Path, "ffmpeg");
        var executable = Path.Combine(directory, "ffmpeg");
        var manifest = Path.Combine(directory, ApprovedFfmpegRuntime.ManifestName);
        switch (change)
        {
            case "changed file": File.AppendAllText(executable, "# changed\n"); break;
            case "extra file": File.WriteAllText(Path.Combine(directory, "libextra.so"), "x"); break;
            // The link points at the real, unchanged file, so its hash still matches and the
            // refusal comes from the link itself.
            case "symbolic link":
                var real = Path.Combine(app.Path, "real-ffmpeg");
                File.Move(executable, real);
                File.CreateSymbolicLink(executable, real);
                break;
            // In this case the folder is intact, and only the identifier passed to Open is one the
            // runtime doesn't know.
            case "unknown platform": rid = "linux-riscv64"; break;
            // Repeats the first property, so the text still parses as JSON but carries a duplicate
            // key.
            case "duplicate manifest property": File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("{\"schemaVersion\":1,", "{\"schemaVersion\":1,\"schemaVersion\":1,")); break;
            case "missing manifest": File.Delete(manifest); break;
        }
        Assert.Throws<NativeRuntimeIntegrityException>(() => ApprovedFfmpegRuntime.Open(app.Path, rid));
    }

    [Fact]
    public async Task CompletionReturnsErrorOutputAndCancellationKillsTheProcess()
    {
        using var app = new TemporaryFolder();
        Build(app.Path);
        using var lease = ApprovedFfmpegRuntime.Open(app.Path, "linux-x64");
        // CompleteAsync waits for the process and returns what it wrote to standard error.
        using var finished = Process.Start(new ProcessStartInfo("/bin/sh", ["-c", "echo decoded >&2"]) { RedirectStandardError = true })!;
        Assert.Equal("decoded\n", await lease.CompleteAsync(finished, CancellationToken.None));

        using var stuck = Process.Start(new ProcessStartInfo("/bin/sh", ["-c", "sleep 60"]) { RedirectStandardError = true })!;
        // The 60 s sleep outlasts the 200 ms token, so the call throws on cancellation, and the
        // process must already have exited when it does.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => lease.CompleteAsync(stuck, cancel.Token));
        Assert.True(stuck.HasExited);
    }
}

public sealed class KeyboardMappingTests
{
    /// <summary>
    /// A key validator that accepts any key name that isn't blank.
    /// </summary>
    private static bool AnyKey(string key) => !string.IsNullOrWhiteSpace(key);

    [Fact]
    public void SavedOverridesLoadBackUnderTheirActionNames()
    {
        using var folder = new TemporaryFolder();
        var path = Path.Combine(folder.Path, "settings", "keyboard-shortcuts.json");
        var overrides = new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>
        {
            [KeyboardAction.ToggleLoop] = [new KeyboardGesture("F5", Ctrl: true, Shift: true)],
            [KeyboardAction.GlobalMute] = []
        };
        // ToggleLoop gets Ctrl+Shift+F5. GlobalMute gets an empty list, which leaves it with no
        // shortcut after loading.
        KeyboardMappingPersistence.Save(path, overrides, AnyKey);

        using (var document = JsonDocument.Parse(File.ReadAllText(path)))
            Assert.Equal(JsonValueKind.Array, document.RootElement.GetProperty("Overrides").GetProperty("ToggleLoop").ValueKind);
        var state = KeyboardMappingPersistence.LoadState(path, AnyKey);
        Assert.True(state.Mapping.TryResolve(new KeyboardGesture("F5", true, true), out var action));
        Assert.Equal(KeyboardAction.ToggleLoop, action);
        Assert.Empty(state.Mapping.GesturesFor(KeyboardAction.GlobalMute));
        // L is expected not to resolve after loading, while Space still maps to PlayPause, because
        // actions without an override keep their defaults.
        Assert.False(state.Mapping.TryResolve(new KeyboardGesture("L"), out _));
        Assert.True(state.Mapping.TryResolve(new KeyboardGesture("Space"), out action));
        Assert.Equal(KeyboardAction.PlayPause, action);
        // Both overrides come back, including the empty one.
        Assert.Equal(overrides.Keys.Order(), state.Overrides.Keys.Order());
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("{ not json")]
    [InlineData("{\"SchemaVersion\":1,\"Overrides\":{}}")]
    [InlineData("{\"SchemaVersion\":2,\"Overrides\":{\"NoSuchAction\":[]}}")]
    [InlineData("{\"SchemaVersion\":2,\"Overrides\":{\"PlayPause\":[{\"Key\":\"\"}]}}")]
    [InlineData("{\"SchemaVersion\":2,\"Overrides\":{\"PlayPause\":[{\"Key\":\"A\"},{\"Key\":\"B\"},{\"Key\":\"C\"}]}}")]
    [InlineData("{\"SchemaVersion\":2,\"Overrides\":{\"ToggleLoop\":[{\"Key\":\"Space\"}]}}")]
    public void UnusableFilesFallBackToTheDefaults(string content)
    {
        using var folder = new TemporaryFolder();
        var path = Path.Combine(folder.Path, "keyboard-shortcuts.json");
        // "missing" leaves no file at all. The other cases are malformed JSON, schema version 1,
        // an unknown action, an empty key, three gestures for one action, and Space given to
        // ToggleLoop while PlayPause keeps it by default.
        if (content != "missing") File.WriteAllText(path, content);
        var state = KeyboardMappingPersistence.LoadState(path, AnyKey);
        // Each of these yields the very same Defaults instance and no overrides.
        Assert.Same(KeyboardMapping.Defaults, state.Mapping);
        Assert.Empty(state.Overrides);
    }

    [Fact]
    public void SavingAConflictOrAnInvalidKeyThrowsAndImportRejectsOtherSchemas()
    {
        using var folder = new TemporaryFolder();
        var path = Path.Combine(folder.Path, "keyboard-shortcuts.json");
        // Space for ToggleLoop collides with a default shortcut, and "Bogus" is refused by the
        // validator passed in.
        Assert.Throws<ArgumentException>(() => KeyboardMappingPersistence.Save(path,
            new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> { [KeyboardAction.ToggleLoop] = [new KeyboardGesture("Space")] }, AnyKey));
        Assert.Throws<ArgumentException>(() => KeyboardMappingPersistence.Save(path,
            new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> { [KeyboardAction.ToggleLoop] = [new KeyboardGesture("Bogus")] }, key => key != "Bogus"));
        // Neither failed save leaves a file behind.
        Assert.False(File.Exists(path));
        File.WriteAllText(path, "{\"SchemaVersion\":1,\"Overrides\":{}}");
        // Unlike LoadState, Import throws on schema version 1 instead of falling back to the
        // defaults.
        Assert.Throws<JsonException>(() => KeyboardMappingPersistence.Import(path, AnyKey));
    }

    [Fact]
    public void EveryPresetAppliesOverTheDefaults()
    {
        foreach (var name in KeyboardMappingPresets.Names)
        {
            // Each preset is applied over the defaults, and every gesture it lists must then
            // resolve back to its own action.
            var mapping = KeyboardMapping.WithOverrides(KeyboardMappingPresets.Get(name));
            foreach (var (action, gestures) in KeyboardMappingPresets.Get(name))
                Assert.All(gestures, gesture => Assert.True(mapping.TryResolve(gesture, out var resolved) && resolved == action));
        }
    }

    [Theory]
    [InlineData(ProductEdition.Free)]
    [InlineData(ProductEdition.Pro)]
    public void EveryCatalogActionOfAnEditionHasADefaultShortcut(ProductEdition edition)
    {
        var mapping = KeyboardMapping.DefaultsFor(edition);
        foreach (var action in KeyboardActionCatalog.For(edition))
        {
            // Take(1) with Assert.Single requires at least one gesture for each catalog action,
            // and only that first gesture is checked to resolve back.
            var gesture = Assert.Single(mapping.GesturesFor(action).Take(1));
            Assert.True(mapping.TryResolve(gesture, out var resolved));
            Assert.Equal(action, resolved);
        }
    }
}

public sealed class StemCacheSetTests
{
    // The mixer's lanes: Drums, Bass, Guitar, Piano, Vocal, Other.
    private static readonly string[] LaneOrder = ["drums", "bass", "guitar", "piano", "vocals", "other"];

    /// <summary>
    /// Writes the first count lane names with the given extension, all with the same text.
    /// </summary>
    private static void WriteSet(string directory, string extension, string content = "audio", int count = 6)
    {
        Directory.CreateDirectory(directory);
        foreach (var name in LaneOrder.Take(count)) File.WriteAllText(Path.Combine(directory, name + extension), content);
    }

    [Theory]
    [InlineData(".wav", 6, StemFileFormat.Wav)]
    [InlineData(".flac", 6, StemFileFormat.Flac)]
    [InlineData(".wav", 5, null)]
    [InlineData(".mp3", 6, null)]
    [InlineData("both", 6, null)]
    public void DiscoveryFindsOneCompleteSixStemSetInLaneOrder(string extension, int count, StemFileFormat? expected)
    {
        using var folder = new TemporaryFolder();
        // Complete WAV and FLAC sets side by side must make discovery return nothing.
        if (extension == "both") { WriteSet(folder.Path, ".wav"); WriteSet(folder.Path, ".flac"); }
        else WriteSet(folder.Path, extension, count: count);
        // Only a full six-file WAV or FLAC set is found. Five files, or MP3 files, give null.
        var set = StemCacheSets.Discover(folder.Path);
        Assert.Equal(expected, set?.Format);
        if (set is not null)
            Assert.Equal(LaneOrder.Select(name => Path.Combine(folder.Path, name + extension)), set.Paths);
        Assert.Equal(LaneOrder, StemCacheSets.Names);
    }

    [Fact]
    public void PublishedSetIsCommittedAndAnExistingSetIsRetainedUnlessOverwriteIsAllowed()
    {
        using var folder = new TemporaryFolder();
        var target = Path.Combine(folder.Path, "track");
        var job = Guid.NewGuid().ToString("N");
        // Staging is created under the target for this job id, and the set is written there before
        // Publish runs.
        WriteSet(StemCacheSets.CreateStaging(target, job), ".flac");
        var verified = false;
        // Publish calls the verification callback. With overwrite false this first publication
        // still succeeds, because the target holds no set yet.
        var set = StemCacheSets.Publish(target, job, StemFileFormat.Flac, CancellationToken.None, () => verified = true, false);
        Assert.True(verified);
        Assert.True(StemJobFiles.CleanupStaging(target, job));
        Assert.Equal(set.Paths, StemCacheSets.Discover(target)!.Paths);
        // Publication writes stem-set.json beside the stems, and Discover checks the files against
        // it.
        Assert.True(File.Exists(Path.Combine(target, "stem-set.json")));

        // A changed stem no longer matches the committed manifest.
        File.AppendAllText(set.Paths[2], "more");
        Assert.Null(StemCacheSets.Discover(target));
        // Writing "audio" back restores the committed content, so the FLAC set is discoverable
        // again below.
        File.WriteAllText(set.Paths[2], "audio");

        var second = Guid.NewGuid().ToString("N");
        WriteSet(StemCacheSets.CreateStaging(target, second), ".wav", "newer");
        // While a set exists, a second publication without overwrite is refused and the FLAC set
        // stays.
        Assert.Throws<IOException>(() => StemCacheSets.Publish(target, second, StemFileFormat.Wav, CancellationToken.None, () => { }, false));
        Assert.Equal(StemFileFormat.Flac, StemCacheSets.Discover(target)!.Format);
        // With overwrite allowed, an exception from the verification callback reaches the caller.
        Assert.Throws<InvalidOperationException>(() => StemCacheSets.Publish(target, second, StemFileFormat.Wav, CancellationToken.None, () => throw new InvalidOperationException(), true));
        StemCacheSets.Publish(target, second, StemFileFormat.Wav, CancellationToken.None, () => { }, true);
        var replaced = StemCacheSets.Discover(target)!;
        Assert.Equal(StemFileFormat.Wav, replaced.Format);
        Assert.All(replaced.Paths, path => Assert.Equal("newer", File.ReadAllText(path)));
        // The replaced FLAC files are removed rather than left beside the new WAV set.
        Assert.Empty(Directory.GetFiles(target, "*.flac"));
    }

    [Theory]
    [InlineData(StemDestinationPolicy.OverwriteVerified, true)]
    [InlineData(StemDestinationPolicy.Persistent, false)]
    [InlineData(StemDestinationPolicy.DeleteOnClose, false)]
    public void PublishingFromAPrivateWorkspaceFollowsTheDestinationPolicy(StemDestinationPolicy policy, bool replaces)
    {
        using var folder = new TemporaryFolder();
        var output = Path.Combine(folder.Path, "stems");
        // Probing an empty destination passes under every policy.
        StemCacheSets.ProbePublication(output, policy);
        WriteSet(output, ".wav", "old");
        using (var workspace = StemJobWorkspace.Create(output))
        {
            // The staging folder for this job is made inside the private workspace, not in the
            // output folder itself.
            var staging = StemCacheSets.CreateStaging(workspace.DirectoryPath, Guid.NewGuid().ToString("N"));
            WriteSet(staging, ".flac", "new");
            // Only OverwriteVerified may replace the existing WAV set. Persistent and
            // DeleteOnClose refuse both the probe and the publish and keep the old set.
            if (replaces)
            {
                StemCacheSets.ProbePublication(output, policy);
                var set = StemCacheSets.PublishFromPrivate(staging, output, StemFileFormat.Flac, policy, CancellationToken.None);
                Assert.Equal(set.Paths, StemCacheSets.Discover(output)!.Paths);
                Assert.All(set.Paths, path => Assert.Equal("new", File.ReadAllText(path)));
            }
            else
            {
                Assert.Throws<IOException>(() => StemCacheSets.ProbePublication(output, policy));
                Assert.Throws<IOException>(() => StemCacheSets.PublishFromPrivate(staging, output, StemFileFormat.Flac, policy, CancellationToken.None));
                Assert.Equal(StemFileFormat.Wav, StemCacheSets.Discover(output)!.Format);
            }
        }
        // The workspace and every staging folder are gone; only the set, its manifest and the lock remain.
        Assert.Empty(Directory.GetDirectories(output));
    }

    [Fact]
    public void JobIdsCannotLeaveTheirRootAndTheProcessScopeIsExclusive()
    {
        using var folder = new TemporaryFolder();
        // A job id of ".." or one starting with "../" would leave the root, so both are refused.
        Assert.Throws<ArgumentException>(() => StemCacheSets.CreateStaging(folder.Path, ".."));
        Assert.Throws<ArgumentException>(() => StemJobFiles.CleanupStaging(folder.Path, "../" + Guid.NewGuid().ToString("N")));
        // Only WAV and FLAC have a stem extension, so MP3 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => StemCacheSets.Extension(StemFileFormat.Mp3));

        // The process-wide scope is exclusive: a second acquire waits until its token cancels
        // after 100 ms.
        using (var scope = StemCacheSets.AcquireProcessPublicationScope())
        {
            var stream = new FileStream(Path.Combine(folder.Path, "held"), FileMode.Create);
            scope.Own(stream);
            using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
            Assert.ThrowsAny<OperationCanceledException>(() => StemCacheSets.AcquireProcessPublicationScope(cancel.Token));
            // The stream the first scope owns is still writable inside that scope.
            Assert.True(stream.CanWrite);
        }
        // Once the first scope is disposed, acquiring again succeeds well within 5 s.
        using var next = StemCacheSets.AcquireProcessPublicationScope(new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
    }
}
