using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using LibVLCSharp.Shared;

namespace NorviLia.Player;

public sealed record TrackInfo(int Id, string Name);

// One LibVLC instance and player per screen. LibVLC raises its events on its
// own threads, and calling back into libvlc from inside an event can deadlock,
// so every handler is posted to the UI thread before it touches state.
public sealed class PlayerController : ObservableObject, IDisposable
{
    static readonly bool Debug = Environment.GetEnvironmentVariable("ALLETO_VLC_DEBUG") == "1";

    public static readonly string[] AspectOptions = { "Default", "16:9", "16:10", "4:3", "3:2", "Fill" };

    readonly LibVLC _vlc;
    public MediaPlayer Player { get; }

    bool _disposed;
    // Written by the decode thread (OnFrame) and reset by Play; only ever goes false -> true there.
    volatile bool _hadFrame;
    bool _isPlaying, _isLoading, _hasFailed;
    double _position, _timeSec, _lengthSec;

    public bool IsSeeking { get; set; }
    public bool IsPlaying { get => _isPlaying; private set => SetProperty(ref _isPlaying, value); }
    public double Position { get => _position; private set => SetProperty(ref _position, value); }
    public double TimeSec => _timeSec;
    public string TimeText => Hms(_timeSec);
    public string LengthText => Hms(_lengthSec);
    /// <summary>From Play until the first picture; PlayerOverlay shows the spinner meanwhile.</summary>
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }
    /// <summary>VLC reported an error, or the media ended before any picture was shown.</summary>
    public bool HasFailed { get => _hasFailed; private set => SetProperty(ref _hasFailed, value); }
    public List<TrackInfo> AudioTracks { get; private set; } = new();
    public List<TrackInfo> SubtitleTracks { get; private set; } = new();

    public PlayerController()
    {
        // Finds the system libvlc (Debian's libvlc5) on Linux; a no-op when it is already loaded.
        Core.Initialize();
        // The title would otherwise be drawn over the first seconds of the native output.
        _vlc = new LibVLC(Debug ? new[] { "--no-video-title-show", "--verbose=2" }
                                : new[] { "--no-video-title-show", "--quiet" });
        Player = new MediaPlayer(_vlc);
        Player.Playing += (_, _) => Ui(() => { IsPlaying = true; RefreshTracks(); });
        Player.Paused += (_, _) => Ui(() => IsPlaying = false);
        Player.Stopped += (_, _) => Ui(() => IsPlaying = false);
        // Tracks of streams (HLS, TS) are often found only after Playing.
        Player.ESAdded += (_, _) => Ui(RefreshTracks);
        Player.TimeChanged += (_, e) => Ui(() => SetTime(e.Time / 1000.0));
        Player.PositionChanged += (_, e) => Ui(() => { if (!IsSeeking) Position = e.Position; });
        Player.LengthChanged += (_, e) => Ui(() => { _lengthSec = e.Length / 1000.0; OnPropertyChanged(nameof(LengthText)); });
        // The native renderer has no frame callbacks; a created video output stands in for the
        // first frame there.
        Player.Vout += (_, e) => { if (e.Count > 0) OnFrame(); };
        Player.EncounteredError += (_, _) => Ui(Fail);
        // Ending without ever showing a picture means the stream never really played.
        Player.EndReached += (_, _) => Ui(() => { IsPlaying = false; if (!_hadFrame) Fail(); });
    }

    public void Play(Uri url, bool catchup)
    {
        _hadFrame = false;
        HasFailed = false;
        IsLoading = true;
        AudioTracks = new();
        SubtitleTracks = new();
        _lengthSec = 0;
        SetTime(0);
        Position = 0;
        // Catch-up (timeshift HLS) segments are cut on demand by the provider and arrive slower
        // than live ones; a bigger network cache avoids stalls after each seek-by-URL.
        using var media = catchup ? new Media(_vlc, url, ":network-caching=3000") : new Media(_vlc, url);
        Player.Play(media);
    }

    public void TogglePlay()
    {
        // Pause does nothing once the media has ended or stopped; Play starts it again.
        if (Player.State is VLCState.Ended or VLCState.Stopped or VLCState.Error) Player.Play();
        else Player.SetPause(Player.IsPlaying);
    }

    public void ToggleMute() => Player.ToggleMute();

    public void Jump(int seconds) => Player.Time = Math.Max(0, Player.Time + seconds * 1000L);

    public void Seek(double fraction)
    {
        Player.Position = (float)fraction;
        // Set at once so the slider does not jump back before VLC reports the new position.
        Position = fraction;
    }

    public void SelectAudio(int id) => Player.SetAudioTrack(id);
    public void SelectSubtitle(int id) => Player.SetSpu(id);

    // Decode thread (vmem surfaces) or a libvlc thread (Vout): only the first call posts.
    public void OnFrame()
    {
        if (_hadFrame) return;
        _hadFrame = true;
        Ui(() => IsLoading = false);
    }

    // Example: 75 gives "1:15", 3725 gives "1:02:05".
    public static string Hms(double seconds)
    {
        var t = TimeSpan.FromSeconds(double.IsFinite(seconds) ? Math.Max(0, seconds) : 0);
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t:mm\\:ss}" : $"{t.Minutes}:{t:ss}";
    }

    void SetTime(double sec)
    {
        var before = TimeText;
        _timeSec = sec;
        if (TimeText != before) OnPropertyChanged(nameof(TimeText));
    }

    void Fail()
    {
        IsLoading = false;
        HasFailed = true;
    }

    void RefreshTracks()
    {
        AudioTracks = Player.AudioTrackDescription.Select(t => new TrackInfo(t.Id, t.Name ?? $"Track {t.Id}")).ToList();
        // VLC's list starts with "Disable" (id -1); PlayerScreen relies on keeping it.
        SubtitleTracks = Player.SpuDescription.Select(t => new TrackInfo(t.Id, t.Name ?? $"Track {t.Id}")).ToList();
    }

    // Posted handlers may run after Dispose; they must not touch the freed player.
    void Ui(Action a) => Dispatcher.UIThread.Post(() => { if (!_disposed) a(); });

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Stop first so the vmem cleanup callbacks run while the surfaces still exist.
        Player.Stop();
        Player.Dispose();
        _vlc.Dispose();
    }
}
