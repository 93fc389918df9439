using MelbeFen.Core;
using Microsoft.ML.OnnxRuntime;

namespace MelbeFen.StemSeparation.Spike;

/// <summary>A CPU session and the model-cache lease that keeps its optimized copy from being cleared while it runs.</summary>
public sealed class CachedInferenceSession(InferenceSession session, OptimizedModelCacheLease? lease) : IDisposable
{
    public InferenceSession Session { get; } = session;

    public void Dispose()
    {
        // The session is disposed before the lease, so the cached file is never released while a
        // session still has it open.
        Session.Dispose();
        lease?.Dispose();
    }
}

public static class CpuInferenceSessionFactory
{
    /// <summary>
    /// Opens the model on the CPU. The first run saves ONNX Runtime's optimized graph in the model cache;
    /// later runs load that copy. Without a cache lease (busy, full or unavailable) the model is optimized in memory.
    /// <paramref name="modelSha256"/> is the model's verified SHA-256 (lowercase hex), the cache key.
    /// </summary>
    public static CachedInferenceSession Create(string modelPath, string modelSha256)
    {
        // TryAcquire may return null; every later use of the lease is null-conditional.
        var lease = OptimizedModelCache.TryAcquire(modelSha256, new FileInfo(modelPath).Length);
        try
        {
            if (lease is { HasCachedModel: true })
            {
                try
                {
                    using var cachedOptions = CreateOptions();
                    return new(new InferenceSession(lease.CachedPath, cachedOptions), lease);
                }
                catch (OnnxRuntimeException) { }
            }
            using var options = CreateOptions();
            // With this set, ONNX Runtime writes the optimized graph during session construction,
            // and it is published only after construction succeeds.
            if (lease?.TemporaryPath is not null) options.OptimizedModelFilePath = lease.TemporaryPath;
            var session = new InferenceSession(modelPath, options);
            lease?.TryPublish();
            return new(session, lease);
        }
        catch
        {
            lease?.Dispose();
            throw;
        }
    }

    private static SessionOptions CreateOptions() => new()
    {
        ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
        GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
    };
}
