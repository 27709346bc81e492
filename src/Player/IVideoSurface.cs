/*
 * Contract for a video surface that attaches to a LibVLC MediaPlayer, signals arriving frames, and
 * exposes aspect mode and statistics.
 */
using System;
using LibVLCSharp.Shared;

namespace NorviLia.Player;

public interface IVideoSurface
{
    event Action? FrameArrived;
    string AspectMode { get; set; }
    bool HasFrame { get; }
    VideoStats Stats { get; }
    void Attach(MediaPlayer player);
    void Detach();
}
