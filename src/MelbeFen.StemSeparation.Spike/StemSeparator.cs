/*
 * Separates a 44.1 kHz stereo buffer into six stems with an ONNX model on the CPU and writes each
 * stem to a file. SeparateToDirectoryAsync checks the input, disk space and the model's SHA-256
 * hash. It then runs the model over overlapping fixed-size chunks and blends the chunks with a
 * linear-ramp window. Finished stems are staged in a private directory and only then published to
 * the output directory. One mean and standard deviation for the whole input normalise every chunk
 * and are undone after blending. A workspace the method creates itself is disposed at the end, or
 * retained when a native helper's exit cannot be confirmed.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using MelbeFen.Core;
using Microsoft.ML.OnnxRuntime;

namespace MelbeFen.StemSeparation.Spike;

public sealed record StemAudio(string Name, float[] Left, float[] Right);
public sealed record ReferenceStatistics(float Mean, float StandardDeviation);
public sealed record AudioBuffer(int SampleRate, float[] Left, float[] Right) { public int FrameCount => Left.Length; }
public sealed record SeparationProgress(string Phase, int Completed, int Total, double ElapsedSeconds);
public sealed record SeparationResult(IReadOnlyList<string> Paths, double InitializationSeconds, double InferenceSeconds, double WriteSeconds);

public static class StemSeparator
{
    /// <summary>
    /// The order follows the model's stem axis: stem s becomes accum[2s] (left) and accum[2s+1]
    /// (right), and ValidateModel expects exactly this many stems.
    /// </summary>
    public static readonly string[] StemNames = ["drums", "bass", "other", "vocals", "guitar", "piano"];
    public const string ExpectedModelSha256 = "48f8e84945579f8ab340e083339e9221e03785dbe733a52c388200b6d3ca779a";
    /// <summary>
    /// StrideFrames is SegmentFrames minus OverlapFrames (343,980 − 85,995 = 257,985), so
    /// consecutive chunks share 85,995 frames, and one segment lasts 7.8 s at 44,100 Hz.
    /// </summary>
    public const int SampleRate = 44_100, SegmentFrames = 343_980, OverlapFrames = 85_995, StrideFrames = 257_985;

    public static async Task<SeparationResult> SeparateToDirectoryAsync(
        string modelPath, AudioBuffer audio, string outputDirectory, IProgress<SeparationProgress>? progress,
        CancellationToken cancellationToken, StemFileFormat format = StemFileFormat.Flac, string? ffmpegPath = null,
        string? privateDirectory = null, StemDestinationPolicy destinationPolicy = StemDestinationPolicy.OverwriteVerified,
        string expectedModelSha256 = ExpectedModelSha256)
    {
        if (!Enum.IsDefined(destinationPolicy)) throw new ArgumentOutOfRangeException(nameof(destinationPolicy));
        cancellationToken.ThrowIfCancellationRequested();
        // The method owns and later disposes a workspace only when the caller passes no private
        // directory.
        StemJobWorkspace? ownedWorkspace = privateDirectory is null ? StemJobWorkspace.Create(outputDirectory) : null;
        try
        {
            // An exited helper whose identity cannot be proved retains the private workspace
            // instead of deleting it.
            privateDirectory ??= ownedWorkspace!.DirectoryPath;
            cancellationToken.ThrowIfCancellationRequested();
            if (audio.SampleRate != SampleRate) throw new ArgumentException($"Audio must be {SampleRate} Hz.", nameof(audio));
            if (audio.Left.Length != audio.Right.Length || audio.FrameCount == 0) throw new ArgumentException("Audio must contain matching non-empty stereo channels.", nameof(audio));

            StemMemoryPolicy.EnsureFrames(audio.FrameCount);
            StemCacheSets.Extension(format);
            // Reserves 64 bytes per frame for FLAC or 56 for other formats, plus 128 MiB. For
            // example, 1,000,000 FLAC frames need 64,000,000 + 134,217,728 = 198,217,728 bytes.
            // Checked arithmetic throws on overflow instead of wrapping.
            long publicationCopyReserve = checked((long)audio.FrameCount
                * (format == StemFileFormat.Flac ? 64L : 56L) + 128L * 1024 * 1024);
            AudioStorage.EnsureAvailable(outputDirectory, publicationCopyReserve, "stem storage");
            AudioStorage.EnsureAvailable(privateDirectory, publicationCopyReserve, "temporary audio");
            StemCacheSets.ProbePublication(outputDirectory, destinationPolicy);

            string hash;
            // Produces a lowercase hex digest that is compared ordinally, so the expected hash
            // must also be lowercase.
            using (var stream = File.OpenRead(modelPath))
                hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            if (!string.Equals(hash, expectedModelSha256, StringComparison.Ordinal))
                throw new InvalidDataException($"Model SHA-256 mismatch. Expected {expectedModelSha256}; got {hash}.");

            var total = Stopwatch.StartNew();
            var phase = Stopwatch.StartNew();
            using var cachedSession = CpuInferenceSessionFactory.Create(modelPath, hash);
            var session = cachedSession.Session;
            // Initialization time covers only session creation.
            var initialization = phase.Elapsed.TotalSeconds;
            using var runOptions = new RunOptions();
            ValidateModel(session);

            int stemCount = StemSeparator.StemNames.Length;
            int frameCount = audio.FrameCount;
            var norm = ComputeReferenceStatistics(audio);
            int chunks = GetChunkCount(frameCount);
            // Twelve full-length channels (six stems × left/right) collect the window-weighted
            // sums from every chunk.
            var accum = new float[stemCount * 2][]; for (int i = 0; i < accum.Length; i++) accum[i] = new float[frameCount];
            var weights = new float[frameCount]; var window = CreateWindow();
            phase.Restart();
            for (int c = 0; c < chunks; c++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The last chunk may be short. For 600,000 frames there are three chunks, and
                // chunk 2 starts at 515,970 with length 84,030. The fresh input array leaves the
                // unused tail zero-padded.
                int start = c * StrideFrames, length = Math.Min(SegmentFrames, frameCount - start);
                var input = new float[2 * SegmentFrames];
                for (int i = 0; i < length; i++) { input[i] = (audio.Left[start+i] - norm.Mean)/norm.StandardDeviation; input[SegmentFrames+i] = (audio.Right[start+i] - norm.Mean)/norm.StandardDeviation; }
                // Tensor layout is [1, 2, SegmentFrames]: left samples fill the first half of
                // input and right samples the second.
                using var mix = OrtValue.CreateTensorValueFromMemory(input, new long[] { 1, 2, SegmentFrames });
                using var results = session.Run(runOptions, new Dictionary<string, OrtValue> { ["mix"] = mix }, new[] { "stems" });
                AccumulateChunk(results[0], accum, weights, window, start, length);
                progress?.Report(new SeparationProgress("inference", c + 1, chunks, total.Elapsed.TotalSeconds));
            }
            var inference = phase.Elapsed.TotalSeconds;
            // Dividing by the summed window weight finishes the blend, and the 1e-8 floor avoids
            // dividing by zero, e.g. at frame 0, where the window is 0. Multiplying by the
            // deviation and adding the mean undoes the input normalisation.
            for (int f = 0; f < frameCount; f++) { float w = Math.Max(weights[f],1e-8f); for (int i=0;i<accum.Length;i++) accum[i][f] = accum[i][f]/w * norm.StandardDeviation + norm.Mean; }

            string jobId = Guid.NewGuid().ToString("N");
            // Each call stages into its own directory under a new job id, so stems are written
            // there before anything reaches the output directory.
            string stagingDirectory = StemCacheSets.CreateStaging(privateDirectory, jobId);
            List<string> paths = [];
            bool nativeQuiescent = true;
            phase.Restart();
            try
            {
                for (int stem = 0; stem < stemCount; stem++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string path = Path.Combine(stagingDirectory, StemNames[stem] + StemCacheSets.Extension(format));
                    await StemFileWriter.WriteAtomicAsync(path, accum[stem*2], accum[stem*2+1], SampleRate, format, ffmpegPath, cancellationToken);
                    progress?.Report(new SeparationProgress("write", stem + 1, stemCount, total.Elapsed.TotalSeconds));
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Publishing happens only after every stem file has been written.
                paths.AddRange(StemCacheSets.PublishFromPrivate(stagingDirectory, outputDirectory, format, destinationPolicy, cancellationToken).Paths);
            }
            catch (StemNativeExitUnconfirmedException)
            {
                // The staging directory is left in place when the native exit is unconfirmed. The
                // rethrow reaches the outer catch, which retains the owned workspace.
                nativeQuiescent = false;
                throw;
            }
            finally { if (nativeQuiescent) StemJobFiles.CleanupStaging(privateDirectory, jobId); }
            // The write time includes both writing the stem files and publishing them.
            return new(paths, initialization, inference, phase.Elapsed.TotalSeconds);
        }
        catch (StemNativeExitUnconfirmedException)
        {
            ownedWorkspace?.RetainForPossiblyLiveProcess();
            throw;
        }
        finally { ownedWorkspace?.Dispose(); }
    }

    /// <summary>
    /// Ceiling division by the stride with a minimum of one: 257,985 frames give 1 chunk, and
    /// 257,986 give 2.
    /// </summary>
    public static int GetChunkCount(int totalFrames) => Math.Max(1, (totalFrames + StrideFrames - 1) / StrideFrames);
    /// <summary>
    /// The window rises linearly from 0 to 1 over the first OverlapFrames, falls from 1 to 0 over
    /// the last, and stays 1 between. Where chunks overlap, the falling ramp of one chunk and the
    /// rising ramp of the next sum to 1 at each frame (e.g. 0 + 1 at the first overlapped frame).
    /// </summary>
    public static float[] CreateWindow() { var w = Enumerable.Repeat(1f, SegmentFrames).ToArray(); for (int i=0;i<OverlapFrames;i++) { float x=i/(float)(OverlapFrames-1); w[i]=x; w[SegmentFrames-1-i]=x; } return w; }

    public static ReferenceStatistics ComputeReferenceStatistics(AudioBuffer audio)
    {
        // At least two frames are needed for the n − 1 divisor below, so a one-frame buffer that
        // passes the caller's non-empty check throws here.
        if (audio.Left.Length != audio.Right.Length || audio.FrameCount < 2)
            throw new ArgumentException("At least two matching stereo frames are required.", nameof(audio));

        // Mean and sample standard deviation of the two-channel mean over the whole input,
        // applied to every chunk.
        double sum = 0;
        for (int i = 0; i < audio.FrameCount; i++) sum += (audio.Left[i] + audio.Right[i]) * 0.5;
        double mean = sum / audio.FrameCount;
        double squaredDeviations = 0;
        for (int i = 0; i < audio.FrameCount; i++)
        {
            double value = (audio.Left[i] + audio.Right[i]) * 0.5 - mean;
            squaredDeviations += value * value;
        }
        double std = Math.Sqrt(squaredDeviations / (audio.FrameCount - 1));
        // Adding 1e-8 keeps the divisor above zero for silent input.
        return new((float)mean, (float)(std + 1e-8));
    }

    private static void AccumulateChunk(OrtValue result, float[][] outputs, float[] weights, float[] window, int start, int length)
    {
        // The output [1, stems, 2, SegmentFrames] is read flat: stem s left starts at
        // s·2·SegmentFrames, and its right channel follows SegmentFrames later.
        var data = result.GetTensorDataAsSpan<float>();
        // Only the first length frames are accumulated, so model output for the zero-padded tail
        // is discarded.
        for (int i = 0; i < length; i++) { float w = window[i]; weights[start+i] += w; for (int s=0;s<StemNames.Length;s++) { int baseIndex=s*2*SegmentFrames; outputs[s*2][start+i]+=data[baseIndex+i]*w; outputs[s*2+1][start+i]+=data[baseIndex+SegmentFrames+i]*w; } }
    }
    private static void ValidateModel(InferenceSession session)
    {
        // Requires the exact tensor names and shapes used by the chunk loop, checked before any
        // inference runs.
        bool input = session.InputMetadata.TryGetValue("mix", out var mix)
            && MemoryExtensions.SequenceEqual<int>(mix.Dimensions, new int[] { 1, 2, StemSeparator.SegmentFrames });
        bool output = session.OutputMetadata.TryGetValue("stems", out var stems)
            && MemoryExtensions.SequenceEqual<int>(stems.Dimensions, new int[] { 1, StemSeparator.StemNames.Length, 2, StemSeparator.SegmentFrames });
        if (!input || !output) throw new InvalidDataException("Model tensor contract does not match htdemucs_6s.");
    }
}
