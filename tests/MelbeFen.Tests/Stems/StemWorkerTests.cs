/*
 * Tests the stem separation worker end to end with a tiny hand-built ONNX model. The model scales
 * the mix by a fixed gain per stem, so each stem's expected samples are known exactly. The worker
 * program runs both in-process and as a separate process started by the stem worker service, which
 * checks the model's SHA-256 before use. The bundled FFmpeg decodes outputs back to floats for
 * comparison. Progress reporting, hash refusal and cleanup after cancellation are each checked.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using MelbeFen.Core;
using MelbeFen.Pro.Features;
using MelbeFen.StemSeparation.Spike;

namespace MelbeFen.Tests.Stems;

public sealed class StemWorkerTests : IDisposable
{
    // Each stem is this fraction of the mix in the test model, in the model's output order.
    static readonly float[] Gains = [0.5f, 0.25f, 0.125f, 1f, 0.75f, 0.375f];
    readonly string _root = Directory.CreateTempSubdirectory("melbefen-stems-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Theory]
    [InlineData(StemFileFormat.Wav)]
    [InlineData(StemFileFormat.Flac)]
    public async Task WorkerWritesTheSixStemsAsTheModelSeparatesThem(StemFileFormat format)
    {
        var (mix, args) = Prepare(pinnedHash: false, format);
        var output = new StringWriter();
        var error = new StringWriter();

        // Runs the worker's entry point in-process; exit code 0 means success.
        Assert.Equal(0, await StemWorkerProgram.RunAsync(args, output, error));

        Assert.Equal("", error.ToString());
        // Progress is written to standard output as lines naming the stage with current and total
        // counts.
        Assert.Contains("progress inference 1 1", output.ToString());
        Assert.Contains("progress write 6 6", output.ToString());
        var set = StemCacheSets.Discover(Path.Combine(_root, "out"));
        Assert.NotNull(set);
        Assert.Equal(format, set.Format);
        // The set is handed to the mixer in its lane order: Drums, Bass, Guitar, Piano, Vocal, Other.
        Assert.Equal(["drums", "bass", "guitar", "piano", "vocals", "other"], set.Paths.Select(Path.GetFileNameWithoutExtension));
        // Gains follow the model's output order, and StemNames maps each model output to its file
        // name.
        for (var stem = 0; stem < Gains.Length; stem++)
        {
            var samples = await DecodeAsync(Path.Combine(_root, "out", StemSeparator.StemNames[stem] + StemCacheSets.Extension(format)));
            Assert.Equal(mix.Length, samples.Length);
            // The comparison starts at sample index 2, the second frame's left sample.
            for (var i = 2; i < mix.Length; i++) Assert.Equal(Gains[stem] * mix[i], samples[i], 1e-4f);
        }
    }

    [Fact]
    public async Task WorkerRefusesAModelWhoseHashIsNotTheExpectedOne()
    {
        // Without --model-sha256 the worker checks against its own expected hash, which the test
        // model does not match.
        var (_, args) = Prepare(pinnedHash: true);
        var error = new StringWriter();

        Assert.Equal(1, await StemWorkerProgram.RunAsync(args, new StringWriter(), error));

        Assert.Contains("SHA-256 mismatch", error.ToString());
        // A refused model leaves neither a stem set nor any WAV file in the output folder.
        Assert.Null(StemCacheSets.Discover(Path.Combine(_root, "out")));
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(_root, "out"), "*.wav"));
    }

    [Fact]
    public async Task ServiceRunsTheProProgramAsWorkerAndReportsItsProgress()
    {
        // Only the files written here matter, since the service takes the test model's hash from
        // Service() rather than from these arguments.
        Prepare(pinnedHash: true);
        var reports = new List<StemCreationProgress>();
        using var service = Service();

        await service.CreateAsync(Path.Combine(_root, "track.wav"), Path.Combine(_root, "out"), new Reports(reports.Add),
            CancellationToken.None, TimeSpan.FromSeconds(1), StemFileFormat.Flac, StemDestinationPolicy.DeleteOnClose);

        Assert.Equal(StemFileFormat.Flac, StemCacheSets.Discover(Path.Combine(_root, "out"))?.Format);
        // Reports arrive in call order because Reports invokes the action directly.
        Assert.Equal(new StemCreationProgress("Decoding audio", 0, 0), reports[0]);
        Assert.Contains(new StemCreationProgress("Separating stems", 1, 1), reports);
        Assert.Equal(new StemCreationProgress("Writing stems", 6, 6), reports[^1]);
        // A finished job retains no workspace and leaves no pending cleanup.
        Assert.Null(service.RetainedWorkspaceId);
        Assert.False(service.CleanupIncomplete);
    }

    [Fact]
    public async Task CancellingEndsTheWorkerAndRemovesItsWorkspace()
    {
        // Thirty seconds of audio keeps the worker running when the first progress report cancels
        // the token.
        Prepare(pinnedHash: true, frames: 30 * 44_100);
        using var cancellation = new CancellationTokenSource();
        using var service = Service();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.CreateAsync(Path.Combine(_root, "track.wav"),
            Path.Combine(_root, "out"), new Reports(_ => cancellation.Cancel()), cancellation.Token, TimeSpan.FromSeconds(30),
            StemFileFormat.Wav, StemDestinationPolicy.DeleteOnClose));

        Assert.Null(StemCacheSets.Discover(Path.Combine(_root, "out")));
        // No leftover directories remain in the output folder after cancellation.
        Assert.Empty(Directory.EnumerateDirectories(Path.Combine(_root, "out")));
        Assert.Null(service.RetainedWorkspaceId);
    }

    // The Pro program beside the tests is the worker; the service expects the test model's hash.
    StemWorkerService Service() => new(_root, Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "MelbeFen.Desktop.exe" : "MelbeFen.Desktop"),
        Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(_root, "models", "htdemucs_6s.onnx")))).ToLowerInvariant());

    sealed class Reports(Action<StemCreationProgress> report) : IProgress<StemCreationProgress>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, the action runs synchronously on the reporting thread, with no
        /// synchronization context posting involved.
        /// </summary>
        public void Report(StemCreationProgress value) => report(value);
    }

    // Writes a test model where the service looks for it and a stereo sine track; without pinnedHash the worker expects the test model's hash.
    (float[] Mix, string[] Args) Prepare(bool pinnedHash, StemFileFormat format = StemFileFormat.Wav, int frames = 44_100)
    {
        var model = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "models")).FullName, "htdemucs_6s.onnx");
        File.WriteAllBytes(model, TestModel(Gains));
        var track = Path.Combine(_root, "track.wav");
        var mix = WriteSineWav(track, frames);
        string[] args = ["--source", track, "--output", Path.Combine(_root, "out"), "--model", model,
            "--ffmpeg", Path.Combine(AppContext.BaseDirectory, "ffmpeg", "ffmpeg"), "--format", format.ToString(), "--policy", "OverwriteVerified"];
        return pinnedHash ? (mix, args)
            : (mix, [.. args, "--model-sha256", Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(model))).ToLowerInvariant()]);
    }

    // 16-bit stereo, 440 Hz left and 660 Hz right; returns the samples interleaved as FFmpeg decodes them.
    static float[] WriteSineWav(string path, int frames)
    {
        var data = new byte[frames * 4];
        var mix = new float[frames * 2];
        for (var i = 0; i < frames; i++)
        {
            for (var channel = 0; channel < 2; channel++)
            {
                // The value is rounded to 16-bit first and divided by 32 768, matching FFmpeg's
                // s16-to-float conversion, so expected and decoded samples agree.
                var value = (short)Math.Round(16_000 * Math.Sin(2 * Math.PI * (440 + 220 * channel) * i / 44_100));
                BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(4 * i + 2 * channel), value);
                mix[2 * i + channel] = value / 32_768f;
            }
        }
        using var writer = new BinaryWriter(File.Create(path));
        // The RIFF size is the 36 header bytes after it plus the data. Then come PCM format 1, 2
        // channels, 44.1 kHz, 176 400 bytes per second, 4-byte frames and 16 bits.
        writer.Write("RIFF"u8); writer.Write(36 + data.Length); writer.Write("WAVEfmt "u8); writer.Write(16);
        writer.Write((short)1); writer.Write((short)2); writer.Write(44_100); writer.Write(44_100 * 4);
        writer.Write((short)4); writer.Write((short)16); writer.Write("data"u8); writer.Write(data.Length); writer.Write(data);
        return mix;
    }

    static async Task<float[]> DecodeAsync(string path)
    {
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ffmpeg", "ffmpeg"))
            { RedirectStandardOutput = true };
        foreach (var argument in (string[])["-loglevel", "error", "-nostdin", "-i", path, "-c:a", "pcm_f32le", "-f", "f32le", "pipe:1"])
            start.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(start)!;
        var pcm = new MemoryStream();
        // Standard output is drained before waiting for exit, so FFmpeg cannot stall on a full
        // pipe.
        await process.StandardOutput.BaseStream.CopyToAsync(pcm);
        await process.WaitForExitAsync();
        return System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(pcm.ToArray()).ToArray();
    }

    // An ONNX model with htdemucs_6s's tensor contract: stems[1,6,2,N] = mix[1,2,N] * gains[1,6,1,1], as protobuf bytes.
    static byte[] TestModel(float[] gains)
    {
        // The input and output shapes are fixed at one segment of frames.
        const long frames = StemSeparator.SegmentFrames;
        var raw = new byte[gains.Length * 4];
        for (var i = 0; i < gains.Length; i++) BinaryPrimitives.WriteSingleLittleEndian(raw.AsSpan(4 * i), gains[i]);
        // NodeProto: inputs mix and gains, output stems, op Mul. Mul broadcasts [1,2,N] by
        // [1,6,1,1] to [1,6,2,N].
        var node = Message(1, Text(1, "mix"), Text(1, "gains"), Text(2, "stems"), Text(4, "Mul"));
        // TensorProto for gains: dims 1, 6, 1, 1, data type 1 (float), its name, then the gains as
        // little-endian raw data.
        var initializer = Message(5, Number(1, 1), Number(1, gains.Length), Number(1, 1), Number(1, 1), Number(2, 1),
            Text(8, "gains"), Field(9, raw));
        // GraphProto: the node, the graph name, the initializer, then mix as input and stems as
        // output value infos.
        var graph = Message(7, node, Text(2, "stems"), initializer,
            Message(11, Tensor("mix", 1, 2, frames)), Message(12, Tensor("stems", 1, gains.Length, 2, frames)));
        // ModelProto: IR version 7, the graph, and an opset import of version 13.
        return [.. Number(1, 7), .. graph, .. Message(8, Number(2, 13))];

        static byte[] Tensor(string name, params long[] dims) => [.. Text(1, name),
            .. Message(2, Message(1, Number(1, 1), Message(2, [.. dims.Select(dim => Message(1, Number(1, dim)))])))];
        static byte[] Message(int field, params byte[][] parts) => Field(field, [.. parts.SelectMany(part => part)]);
        static byte[] Text(int field, string value) => Field(field, Encoding.UTF8.GetBytes(value));
        // A length-delimited field: the tag is the field number shifted left 3 with wire type 2,
        // followed by the byte length, then the bytes.
        static byte[] Field(int field, byte[] value) => [.. Varint((ulong)field << 3 | 2), .. Varint((ulong)value.Length), .. value];
        // A varint field, wire type 0; the tag is the field number shifted left 3.
        static byte[] Number(int field, long value) => [.. Varint((ulong)field << 3), .. Varint((ulong)value)];
        static byte[] Varint(ulong value)
        {
            var bytes = new List<byte>();
            // Emits 7 bits per byte, low bits first, with the high bit set on every byte but the
            // last. For example, 300 becomes AC 02.
            for (; value >= 0x80; value >>= 7) bytes.Add((byte)(value | 0x80));
            bytes.Add((byte)value);
            return [.. bytes];
        }
    }
}
