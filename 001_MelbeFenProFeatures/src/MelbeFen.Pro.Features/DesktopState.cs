namespace MelbeFen.Pro.Features;

public sealed record DesktopStemState(double Volume=100,double Pan=0,bool Muted=false,bool Solo=false,
    bool NormalizationEnabled=false,double NormalizationGain=1);
public sealed record DesktopRecordingState(double Volume=100,double Pan=0,bool Muted=false,bool Solo=false,
    bool NormalizationEnabled=false,double NormalizationGain=1);
public sealed record DashboardCardState(string Key,double X,double Y,double Width,double Height,bool Visible=true,bool Collapsed=false);
