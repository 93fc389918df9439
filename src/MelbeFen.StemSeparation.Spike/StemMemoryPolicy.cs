namespace MelbeFen.StemSeparation.Spike;

/// <summary>Refuses tracks whose whole-track separation buffers would not fit in the memory the process may use.</summary>
public static class StemMemoryPolicy
{
    // The source, six stereo stem accumulators and the overlap weights stay resident as float32 for the whole track.
    public const long BytesPerFrame = (2 + 2 * 6 + 1) * sizeof(float);
    // Model weights, ONNX Runtime arenas and one segment of input and output tensors.
    public const long SessionReserveBytes = 1536L * 1024 * 1024;

    public static void EnsureFrames(int frames)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frames);
        // 60 bytes per frame: 10,000,000 frames need 600,000,000 + 1,610,612,736 bytes, reported
        // as 2108 MB.
        long required = checked(frames * BytesPerFrame + SessionReserveBytes);
        // This is the memory limit the GC works under, not the memory that is currently free.
        long available = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        if (required > available)
            throw new InsufficientMemoryException(
                $"This track needs about {required / (1024 * 1024)} MB for stem separation; {available / (1024 * 1024)} MB is available.");
    }
}
