/*
 * Exercises the Pro features without audio hardware. The tests cover control-surface MIDI decoding
 * into keyboard actions and lane controls, placement of a recording take in source time, and
 * merging of synchronized takes. They also cover track-folder binding, capture start-frame
 * estimation, and settings backup with tamper detection. Each test works in its own temporary
 * root, which is removed on disposal. Two local helpers write and read 32-bit float WAV files byte
 * by byte in the RIFF layout.
 */
using System.Buffers.Binary;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Core;
using MelbeFen.Pro.Features;

namespace MelbeFen.Tests.ProFeatures;

public sealed class ProFeaturesTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("melbefen-pro-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Turns a string such as "B0 0F 0E; B0 2F 44" into three-byte MIDI messages and feeds them in
    /// order to one processor. Only results that differ from default are kept. A message with fewer
    /// than three hex bytes throws when indexed.
    /// </summary>
    static List<ExternalControlResult> Feed(ExternalControlProcessor processor, string messages) =>
        messages.Split(';', StringSplitOptions.TrimEntries)
            .Select(message => message.Split(' ').Select(part => Convert.ToByte(part, 16)).ToArray())
            .Select(bytes => processor.Process(new MidiMessage(bytes[0], bytes[1], bytes[2])))
            .Where(result => result != default)
            .ToList();

    [Fact]
    public void HuiStreamGivesTheBoundActionsAndTheShiftChord()
    {
        // The Shift-prefixed key of the same control is bound to a different action than the plain
        // key.
        var processor = new ExternalControlProcessor(new Dictionary<string, KeyboardAction>
        {
            ["HUI:0E:04"] = KeyboardAction.PlayPause,
            ["HUI:SHIFT:0E:04"] = KeyboardAction.StopToTop
        });

        // Play alone fires on release (it may still become a chord); with Shift held it fires the chord at once.
        var results = Feed(processor,
            "B0 0F 0E; B0 2F 44; B0 0F 0E; B0 2F 04; B0 0F 08; B0 2F 41; B0 0F 0E; B0 2F 44; B0 0F 0E; B0 2F 04; B0 0F 08; B0 2F 01");

        // The whole stream yields exactly two actions, one per press, and no modifier is left held
        // once it ends.
        Assert.Equal([KeyboardAction.PlayPause, KeyboardAction.StopToTop], results.Select(result => result.Action));
        Assert.Equal(ExternalModifiers.None, processor.Modifiers);
        // ComposeBindingKey followed by Describe gives back the base key, with the modifiers as
        // readable text, Control before Shift.
        Assert.Equal(new ExternalBindingDescription("HUI:0E:04", "Control + Shift"), ExternalControlBindingKey.Describe(
            ExternalControlProcessor.ComposeBindingKey(["HUI:0E:04"], ExternalModifiers.Ctrl | ExternalModifiers.Shift)));
    }

    [Fact]
    public void McuStreamOnTheCs18GivesTransportActionsLatchedChordsAndLaneFaders()
    {
        var profile = ExternalControlProfiles.Mcu;
        var processor = new ExternalControlProcessor(
            ExternalControlProfiles.Defaults(profile, Cs18AiMcu.MainPortName),
            protocol: profile,
            latchingModifiers: true,
            laneContinuous: ExternalControlProfiles.Cs18LaneContinuousDefaults());

        // With latching modifiers, the press and release between the two rewinds leaves Ctrl
        // latched. So the same rewind control gives RewindOneBeat first and RewindOneBar after.
        // The last message moves a lane fader and carries no action.
        var results = Feed(processor, "90 5B 7F; 90 5B 00; 90 48 7F; 90 48 00; 90 5B 7F; 90 5B 00; E1 7F 3F");

        Assert.Equal([KeyboardAction.RewindOneBeat, KeyboardAction.RewindOneBar, null], results.Select(result => result.Action));
        Assert.Equal(ExternalModifiers.Ctrl, processor.Modifiers);
        // The fader result names lane 1 with a volume target, and its position (63) travels in
        // Value.
        Assert.Equal(new ExternalLaneControl(1, ContinuousTarget: LaneContinuousControlTarget.Volume), results[2].LaneControl);
        Assert.Equal(63, results[2].Value);
        // Pressing and releasing the latching control a second time clears the latch.
        Feed(processor, "90 48 7F; 90 48 00");
        Assert.Equal(ExternalModifiers.None, processor.Modifiers);
    }

    [Theory]
    [InlineData(0xE2, 0x7F, 0x7F, Cs18AiControlKind.Volume, 2, 127)]
    [InlineData(0xE8, 0x00, 0x40, Cs18AiControlKind.MasterVolume, -1, 64)]
    [InlineData(0x90, 0x19, 0x7F, Cs18AiControlKind.Select, 1, 0)]
    [InlineData(0x90, 0x11, 0x7F, Cs18AiControlKind.Mute, 1, 0)]
    [InlineData(0x90, 0x0A, 0x7F, Cs18AiControlKind.Solo, 2, 0)]
    [InlineData(0x80, 0x0A, 0x00, Cs18AiControlKind.None, 0, 0)]
    [InlineData(0xB0, 0x10, 0x45, Cs18AiControlKind.Pan, -1, -5)]
    public void Cs18DecoderTurnsFadersAndButtonsIntoLaneEvents(int status, int data1, int data2, Cs18AiControlKind kind, int lane, int value)
    {
        // Every case must decode on a main-port decoder and be refused by an extender-port decoder
        // given the same bytes. The note-off case still returns true, with kind None.
        var decoder = new Cs18AiMcuDecoder(Cs18AiMcuPort.Main);

        Assert.True(decoder.TryProcess(new MidiMessage((byte)status, (byte)data1, (byte)data2), out var control));
        Assert.Equal(new Cs18AiControlEvent(kind, lane, value), control);
        Assert.False(new Cs18AiMcuDecoder(Cs18AiMcuPort.Extender).TryProcess(new MidiMessage((byte)status, (byte)data1, (byte)data2), out _));
    }

    [Theory]
    [InlineData(44_100)]
    [InlineData(0)] // a device that gives no sample rate: the configured rate holds for every packet
    public async Task TakeAtHalfSpeedIsPlacedAtItsSourceFrameCorrectedForSpeedAndLatency(int packetRate)
    {
        // packetFrames is 2 205, which is 50 ms at 44.1 kHz. The take runs at speed 0.5 with 100
        // ms latency compensation.
        const int rate = 44_100, packetFrames = rate / 20, latencyMs = 100;
        const long sourceStart = 96_000;
        var source = Path.Combine(_root, "song.wav");
        var directory = RecordingStorage.PrepareForWrite(source, _root);
        var take = new RecordingTakeService(new RecordingTakeRequest(source, directory,
            Path.Combine(AppContext.BaseDirectory, "ffmpeg", "ffmpeg"), 0, 0.5, 0, 0,
            new AudioDeviceConfiguration(ChannelMode: RecordingChannelMode.Mono, SampleRate: rate,
                BitDepth: PcmBitDepth.Sixteen, LatencyCompensationMilliseconds: latencyMs)));
        // Two seconds of input holding a 200 ms tone burst centred 0.7 s after the first packet.
        for (var first = 0; first < 2 * rate; first += packetFrames)
        {
            var samples = new float[packetFrames];
            for (var i = 0; i < packetFrames; i++)
            {
                var t = (first + i) / (double)rate;
                samples[i] = t is >= 0.6 and < 0.8 ? (float)(0.5 * Math.Sin(2 * Math.PI * 1000 * t)) : 0f;
            }
            // The start frame is set once, before the first write, just as the capture handler
            // anchors it from the first packet.
            if (first == 0) take.SetSourceStartFrame(sourceStart);
            Assert.True(take.TryWrite(new AudioCapturePacket(samples, packetRate, 1)));
        }

        var metadata = await take.CompleteAsync();
        await take.DisposeAsync();

        // CapturedFrames counts input frames: 88 200 for two seconds, regardless of speed.
        Assert.Equal((sourceStart, 2L * rate, 1, 16), (metadata.SourceStartFrame, metadata.CapturedFrames, metadata.Channels, metadata.BitDepth));
        // The metadata file reads back equal to the returned metadata, both directly and through
        // the storage identity check.
        Assert.Equal(metadata, RecordingTakeService.Load(Path.Combine(directory, RecordingStorage.MetadataFileName)));
        Assert.Equal(metadata, TrackStorageIdentity.ReadRecording(directory, source, readOnly: false, requireProvenTransaction: true));
        // The synchronized file is stereo even though capture was mono.
        var (sync, channels) = ReadFloatWave(Path.Combine(directory, RecordingStorage.SynchronizedFileName));
        Assert.Equal(2, channels);
        double energy = 0, weighted = 0;
        // Computes the energy-weighted centre frame of the left channel, which locates the burst's
        // centre in the file.
        for (var frame = 0; frame < sync.Length / 2; frame++)
        {
            energy += sync[2 * frame] * sync[2 * frame];
            weighted += frame * (double)sync[2 * frame] * sync[2 * frame];
        }
        // In source time the burst centre lies (0.7 s - latency) * speed after the take's start frame.
        var expected = (0.7 - latencyMs / 1000.0) * 0.5 * 48_000;
        // The tolerance is one packet in output frames: 2 205 × 0.5 × 48 000 / 44 100 = 1 200. The
        // centre must therefore lie between 13 200 and 15 600.
        Assert.InRange(weighted / energy, expected - packetFrames * 0.5 * 48_000 / rate, expected + packetFrames * 0.5 * 48_000 / rate);
        Assert.False(take.Overflowed);
    }

    [Fact]
    public void MergingKeepsTheNewerTakeOverTheOlderAndStartsAtFrameZero()
    {
        var older = Path.Combine(_root, "older.wav");
        var newer = Path.Combine(_root, "newer.wav");
        WriteFloatWave(older, 300, 0.25f);
        WriteFloatWave(newer, 150, 0.75f);
        var merged = Path.Combine(_root, "merged.wav");

        // The older take has 300 frames placed at frame 100, and the newer has 150 frames at frame
        // 300. The merged file runs from frame 0 to 449, which is 450 frames.
        var frames = RecordingTakeService.MergeSynchronizedAssets(older, 100, newer, 300, merged);

        var (samples, _) = ReadFloatWave(merged);
        Assert.Equal(450, frames);
        Assert.Equal(900, samples.Length);
        // Right-channel samples show silence before frame 100, then the older take up to 299. From
        // 300, where both takes overlap, the newer take wins.
        Assert.Equal([0f, 0.25f, 0.25f, 0.75f, 0.75f], new[] { 99, 100, 299, 300, 449 }.Select(frame => samples[2 * frame + 1]));
    }

    [Fact]
    public void TrackStorageRefusesAFolderBoundToAnotherTrack()
    {
        var song = Path.Combine(_root, "song.wav");
        var other = Path.Combine(_root, "other.wav");
        var folder = StemStorage.DirectoryFor(song, _root);
        // Binds the folder derived for song to the other track, so each later use of that folder
        // for song must fail.
        TrackStorageIdentity.Initialize(folder, other);

        Assert.Throws<IOException>(() => RecordingStorage.PrepareForWrite(song, _root));
        Assert.Throws<IOException>(() => TrackStorageIdentity.Initialize(folder, song));
        // Reading for song finds no usable folder, reported as an empty string.
        Assert.Equal(string.Empty, StemStorage.DirectoryForRead(song, _root));
        Assert.Equal(other, TrackStorageIdentity.BoundSource(folder, true));
        // DirectoryFor(other) yields a folder different from song's, even though song's folder is
        // bound to other.
        Assert.NotEqual(folder, StemStorage.DirectoryFor(other, _root));
    }

    [Theory]
    [InlineData(true, 10_000, 9_520)]
    [InlineData(false, 0, 24_240)]
    [InlineData(false, 14_000, 13_520)]
    public void FirstPacketFrameComesFromThePlayheadOrFromPlaybackStart(bool wasPlaying, long position, long expected)
    {
        // 960 frames at 48 kHz = 20 ms of input at half speed = 480 source frames; playback started 0.53 s ago.
        Assert.Equal(expected, RecordingTakeService.CapturePacketStartFrame(
            12_000, wasPlaying, position, 960, 48_000, 0.5, 1_000, 531_000, 1_000_000));
    }

    [Fact]
    public void SettingsBackupRestoresTheSavedSettingsAndRefusesAnAlteredDocument()
    {
        var settings = Directory.CreateDirectory(Path.Combine(_root, "settings")).FullName;
        var preferences = new DesktopPreferencesStore(settings);
        preferences.Save(DesktopPreferences.Default with { EndBehavior = TrackEndBehavior.Stop });
        new DesktopKeyboardMappingStore(settings).Save(new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>
            { [KeyboardAction.PlayPause] = [new KeyboardGesture("P", Ctrl: true)] });
        new DesktopSessionStore(settings, true).Save(new DesktopSessionState([], -1, null, null, false,
            new Dictionary<string, DesktopTrackState> { [Path.Combine(_root, "song.wav")] = new(0, 1000, true, 0.5, 2, 0, false, "Flat", null) }));
        File.WriteAllText(Path.Combine(settings, "external-controls.json"), System.Text.Json.JsonSerializer.Serialize(
            new ExternalControlSettings(DeviceBindings: new() { [Cs18AiMcu.MainPortName] = ExternalControlProfiles.Defaults(ExternalControlProfiles.Mcu, Cs18AiMcu.MainPortName) })));
        var service = new SettingsBackupService(settings);
        var backup = Path.Combine(_root, "backup.zip");
        service.Backup(backup);
        // Deleting the saved preferences makes the value brought back by Restore observable.
        preferences.Delete();

        service.Restore(backup);

        Assert.Equal(TrackEndBehavior.Stop, preferences.Load().EndBehavior);
        // The archive is disposed before the second Restore so the rewritten entry is flushed to
        // the zip.
        using (var archive = System.IO.Compression.ZipFile.Open(backup, System.IO.Compression.ZipArchiveMode.Update))
        {
            var entry = archive.GetEntry("desktop-preferences.json")!;
            string json;
            using (var reader = new StreamReader(entry.Open())) json = reader.ReadToEnd();
            entry.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("desktop-preferences.json").Open());
            // Inserts an unknown property right after the opening brace. The JSON stays valid but
            // no longer matches the backed-up document.
            writer.Write(json.Insert(json.IndexOf('{') + 1, "\"Unknown\": 1,"));
        }
        Assert.Throws<InvalidDataException>(() => service.Restore(backup));
    }

    static void WriteFloatWave(string path, int frames, float value)
    {
        // A 44-byte header plus 8 bytes per stereo float frame.
        var bytes = new byte[44 + frames * 8];
        "RIFF"u8.CopyTo(bytes);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), bytes.Length - 8);
        "WAVEfmt "u8.CopyTo(bytes.AsSpan(8));
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), 16);
        // Format tag 3 is IEEE float, followed by 2 channels, 48 kHz, 384 000 bytes per second,
        // 8-byte block align and 32 bits.
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(20), 3);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(22), 2);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(24), 48_000);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(28), 48_000 * 8);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(32), 8);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(34), 32);
        "data"u8.CopyTo(bytes.AsSpan(36));
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(40), frames * 8);
        // Both channels of every frame hold the same value.
        for (var i = 0; i < frames * 2; i++) BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(44 + i * 4), value);
        File.WriteAllBytes(path, bytes);
    }

    static (float[] Samples, int Channels) ReadFloatWave(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Chunks start after the 12-byte RIFF/WAVE header. The channel count comes from the fmt
        // chunk, so 0 is returned if data precedes fmt.
        int channels = 0, offset = 12;
        while (offset + 8 <= bytes.Length)
        {
            var size = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset + 4));
            if (bytes.AsSpan(offset, 4).SequenceEqual("fmt "u8)) channels = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(offset + 10));
            if (bytes.AsSpan(offset, 4).SequenceEqual("data"u8))
                return (Enumerable.Range(0, size / 4).Select(i => BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(offset + 8 + i * 4))).ToArray(), channels);
            // Chunk bodies are padded to an even size.
            offset += 8 + size + size % 2;
        }
        // Reached when the file has no data chunk.
        throw new InvalidDataException(path);
    }
}
