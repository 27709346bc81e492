// TEMP signature stub, replaced by the real implementation.
using CommunityToolkit.Mvvm.ComponentModel;
using LibVLCSharp.Shared;
namespace NorviLia.Player;
public sealed record TrackInfo(int Id, string Name);
public sealed class PlayerController : ObservableObject, IDisposable
{
    public MediaPlayer Player { get; } = null!;
    public bool IsSeeking { get; set; }
    public bool IsPlaying => false;
    public double Position => 0;
    public double TimeSec => 0;
    public string TimeText => "";
    public string LengthText => "";
    public List<TrackInfo> AudioTracks { get; } = new();
    public List<TrackInfo> SubtitleTracks { get; } = new();
    public static readonly string[] AspectOptions = { "Default", "16:9", "16:10", "4:3", "3:2", "Fill" };
    public static string Hms(double s) => "";
    public void Play(Uri url, bool catchup) { }
    public void TogglePlay() { }
    public void ToggleMute() { }
    public void Jump(int s) { }
    public void Seek(double f) { }
    public void SelectAudio(int id) { }
    public void SelectSubtitle(int id) { }
    public void OnFrame() { }
    public void Dispose() { }
}
