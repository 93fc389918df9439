/*
 * Immutable records that store desktop session state. They cover the volume, pan, mute, solo and
 * normalization mix for each stem and for the recording, the position and visibility of dashboard
 * cards, and per-track loop, pitch, equalizer, waveform view and mix settings.
 */
namespace MelbeFen.Pro.Features;

public sealed record DesktopStemState(double Volume=100,double Pan=0,bool Muted=false,bool Solo=false,
    bool NormalizationEnabled=false,double NormalizationGain=1);
public sealed record DesktopRecordingState(double Volume=100,double Pan=0,bool Muted=false,bool Solo=false,
    bool NormalizationEnabled=false,double NormalizationGain=1);
public sealed record DashboardCardState(string Key,double X,double Y,double Width,double Height,bool Visible=true,bool Collapsed=false);
/// <summary>
/// Loop bounds and the waveform view start are in milliseconds. A null EqualizerGains, StemMix or
/// RecordingMix means no stored value.
/// </summary>
public sealed record DesktopTrackState(long LoopStartMilliseconds,long LoopEndMilliseconds,bool LoopEnabled,double Speed,int Semitones,int Cents,
    bool EqualizerEnabled,string EqualizerPreset,double[]? EqualizerGains,bool NormalizationEnabled=false,double NormalizationGain=1,
    double WaveformZoom=1,long WaveformViewStartMilliseconds=0,bool FollowPlayhead=true,double MasterPan=0,bool StemsEnabled=false,
    DesktopStemState[]? StemMix=null,DesktopRecordingState? RecordingMix=null);
