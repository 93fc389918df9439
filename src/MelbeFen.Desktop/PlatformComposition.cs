/*
 * Picks platform path and audio output implementations. On macOS or Linux both factories return
 * the Mac implementations; any other OS gets PlatformNotSupportedException.
 */
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Platform;
using MelbeFen.Platform.Mac;

namespace MelbeFen.Desktop;

internal static class PlatformComposition
{
    public static IPlatformPaths CreatePaths()
    {
        if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
            return new MacPlatformPaths();
        throw new PlatformNotSupportedException("CytaZa Pro currently supports Windows and macOS.");
    }

    public static IAudioOutputFactory CreateAudioOutputFactory()
    {
        if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
            return new MiniAudioOutputFactory();
        throw new PlatformNotSupportedException("CytaZa Pro currently supports Windows and macOS.");
    }
}
