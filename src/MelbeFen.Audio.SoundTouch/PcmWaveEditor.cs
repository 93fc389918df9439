/*
 * Writes a copy of a WAV file with a time range removed. The millisecond bounds become byte
 * offsets through the average byte rate, rounded down to whole blocks and clamped. The bytes
 * before and after the range are copied into a file with the same format.
 */
using NAudio.Wave;

namespace MelbeFen.Audio.SoundTouch;

public static class PcmWaveEditor
{
    public static void RemoveSelection(string source, string destination, long startMilliseconds, long endMilliseconds)
    {
        using var reader=new WaveFileReader(source);
        bool isSupportedExtensible=reader.WaveFormat.Encoding==WaveFormatEncoding.Extensible&&
            reader.WaveFormat.BitsPerSample is 16 or 24 or 32;
        bool isPcm=isSupportedExtensible&&reader.WaveFormat.BlockAlign==reader.WaveFormat.Channels*reader.WaveFormat.BitsPerSample/8;
        if(reader.WaveFormat.Encoding is not WaveFormatEncoding.Pcm and not WaveFormatEncoding.IeeeFloat&&!isPcm)
            throw new InvalidOperationException("Selection editing requires PCM recording audio.");
        // For 24-bit stereo at 44.1 kHz (264,600 B/s, block 6), 3 ms gives 793.8, truncated to
        // 793, then aligned to 792.
        long start=Align((long)(startMilliseconds/1000d*reader.WaveFormat.AverageBytesPerSecond),reader.WaveFormat.BlockAlign);
        long end=Align((long)(endMilliseconds/1000d*reader.WaveFormat.AverageBytesPerSecond),reader.WaveFormat.BlockAlign);
        // End is clamped to at least start, so a reversed range becomes empty and throws.
        start=Math.Clamp(start,0,reader.Length);end=Math.Clamp(end,start,reader.Length);
        if(end<=start)
            throw new InvalidOperationException("Select audio before deleting.");
        using var writer=new WaveFileWriter(destination,reader.WaveFormat);
        CopyBytes(reader,writer,start);
        reader.Position=end;CopyBytes(reader,writer,reader.Length-end);
    }

    private static void CopyBytes(WaveFileReader reader,WaveFileWriter writer,long count)
    {
        int frame=Math.Max(1,reader.WaveFormat.BlockAlign);
        // Rounds to whole frames near 64 KiB: a 6-byte block gives 65,532 bytes.
        var buffer=new byte[Math.Max(frame,65_536/frame*frame)];
        while(count>0)
        {
            int read=reader.Read(buffer,0,(int)Math.Min(buffer.Length,count));
            if(read<=0)
                break;
            writer.Write(buffer,0,read);count-=read;
        }
    }

    /// <summary>
    /// Rounds down; a block align of 0 is treated as 1.
    /// </summary>
    private static long Align(long value,int blockAlign)=>value/Math.Max(1,blockAlign)*Math.Max(1,blockAlign);
}
