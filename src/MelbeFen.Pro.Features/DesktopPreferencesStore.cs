/*
 * Reads, writes and deletes the desktop preferences JSON file in the given application data
 * directory, and runs each of these steps through SettingsBackupService.WithSettingsAccess on that
 * same path. Load does not trust the stored file. Each value is checked and repaired, so unknown
 * names fall back to defaults, numbers are clamped, and lists and dictionaries are filtered. Read,
 * access and JSON errors return the defaults. Save writes a temporary file and then moves it over
 * the real one.
 */
using System.Text.Json;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

public sealed class DesktopPreferencesStore
{
    private readonly string _path;
    public DesktopPreferencesStore(string applicationDataDirectory)
    {
        _path=Path.Combine(applicationDataDirectory,"desktop-preferences.json");
    }

    public DesktopPreferences Load()
    {
        return SettingsBackupService.WithSettingsAccess(_path,()=>
        {
            try
            {
                // A missing file is the normal first-run case and yields the defaults rather than
                // an error.
                if(!File.Exists(_path))return DesktopPreferences.Default;
                DesktopPreferences? stored=JsonSerializer.Deserialize<DesktopPreferences>(File.ReadAllText(_path));
                if(stored is null)return DesktopPreferences.Default;
                // Starting from the default stem colors means stored entries can only override
                // stems that are already known, and only with a valid hex value. Unknown keys are
                // dropped, and missing stems keep their default colors.
                Dictionary<string,string> colors=PreferenceDefaults.StemColors.ToDictionary(pair=>pair.Key,pair=>pair.Value,StringComparer.OrdinalIgnoreCase);
                foreach(var pair in stored.StemColors??new Dictionary<string,string>())
                    if(colors.ContainsKey(pair.Key)&&PreferenceDefaults.IsHexColor(pair.Value))colors[pair.Key]=pair.Value;
                // The with expression keeps every stored field that is not listed. Examples:
                // PreferencesWidth 500 becomes 620, NewSongRecordingMinutes 0 becomes 1,
                // MasterVolume 150 becomes 100, and a null NewSongStopAfterSeconds stays null.
                return stored with
                {
                    StemStoragePath=string.IsNullOrWhiteSpace(stored.StemStoragePath)?PreferenceDefaults.StemStoragePath:Path.GetFullPath(stored.StemStoragePath),
                    ColorScheme=PreferenceDefaults.IsColorScheme(stored.ColorScheme)?stored.ColorScheme:"Dark",
                    StemColors=colors,
                    DefaultEqualizerPreset=new[]{"Flat","Guitar Focus","Vocal Reduce","Bass Focus","Treble Focus"}.Contains(stored.DefaultEqualizerPreset,StringComparer.Ordinal)?stored.DefaultEqualizerPreset:"Flat",
                    EndBehavior=Enum.IsDefined(stored.EndBehavior)?stored.EndBehavior:TrackEndBehavior.LoopTrack,
                    StemFileFormat=Enum.IsDefined(stored.StemFileFormat)?stored.StemFileFormat:StemFileFormat.Wav,
                    AudioDevices=ValidateAudio(stored.AudioDevices),AudioLatencyCalibrations=ValidateCalibrations(stored.AudioLatencyCalibrations),
                    RecentFiles=ValidateRecent(stored.RecentFiles),RecentPlaylists=ValidateRecent(stored.RecentPlaylists),
                    PreferencesWidth=Math.Max(620,stored.PreferencesWidth),PreferencesHeight=Math.Max(540,stored.PreferencesHeight),
                    NewSongRecordingMinutes=Math.Clamp(stored.NewSongRecordingMinutes,1,60),
                    NewSongStopAfterSeconds=stored.NewSongStopAfterSeconds is null?null:Math.Clamp(stored.NewSongStopAfterSeconds.Value,1,3600),
                    MasterVolume=Math.Clamp(stored.MasterVolume,0,100)
                };
            }
            catch(Exception exception) when(exception is IOException or JsonException or UnauthorizedAccessException)
            {return DesktopPreferences.Default;}
        });
    }
    public void Save(DesktopPreferences preferences)
    {
        SettingsBackupService.WithSettingsAccess(_path,()=>
        {
            // This creates the settings directory if it is absent. The null-forgiving operator
            // holds because _path was built by combining a directory with a file name.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string temporaryPath=_path+".tmp";
            // The JSON goes to a .tmp sibling first, and File.Move with overwrite then replaces
            // the target. A write that fails partway therefore leaves the earlier preferences file
            // in place, and a leftover .tmp file is overwritten by the next Save.
            File.WriteAllText(temporaryPath,JsonSerializer.Serialize(preferences,new JsonSerializerOptions{WriteIndented=true}));
            File.Move(temporaryPath,_path,true);
        });
    }
    public void Delete()
    {
        SettingsBackupService.WithSettingsAccess(_path,()=>
        {
            // Deleting preferences that were never saved does nothing.
            if(File.Exists(_path))File.Delete(_path);
        });
    }

    private static IReadOnlyList<string> ValidateRecent(IReadOnlyList<string> paths)
    {
        // Keeps only non-blank, fully qualified paths and drops later duplicates as judged by
        // FileSystemPathComparer. At most the first 10 are kept, so a relative entry such as
        // "song.wav" is discarded.
        return (paths??Array.Empty<string>()).Where(path=>!string.IsNullOrWhiteSpace(path)&&Path.IsPathFullyQualified(path)).Distinct(FileSystemPathComparer.Instance).Take(10).ToArray();
    }

    private static AudioDeviceConfiguration ValidateAudio(AudioDeviceConfiguration configuration)
    {
        // A null configuration is replaced by a new one. If Validate rejects the stored values
        // with ArgumentException, a fresh configuration is used instead.
        try{return (configuration??new AudioDeviceConfiguration()).Validate();}
        catch(ArgumentException){return new AudioDeviceConfiguration();}
    }

    private static IReadOnlyDictionary<string,AudioLatencyCalibration> ValidateCalibrations(
        IReadOnlyDictionary<string,AudioLatencyCalibration> calibrations)
    {
        // Keys are compared ordinally, matching the case-sensitive check against ConfigurationKey
        // below.
        var   valid=new Dictionary<string,AudioLatencyCalibration>(StringComparer.Ordinal);
        foreach(var(key,calibration)in calibrations??new Dictionary<string,AudioLatencyCalibration>())
        {
            // An entry survives only if its key is non-blank, equals its own ConfigurationKey, its
            // compensation lies within -500 to 500 ms and its confidence lies within 0 to 1. For
            // example, a compensation of 600 drops the entry.
            if(string.IsNullOrWhiteSpace(key)||calibration is null||!string.Equals(key,calibration.ConfigurationKey,StringComparison.Ordinal)
               ||calibration.CompensationMilliseconds is<-500 or>500||calibration.Confidence is<0 or>1)continue;
            valid[key]=calibration;
        }
        return valid;
    }
}
