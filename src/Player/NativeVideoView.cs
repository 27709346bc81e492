/*
 * Hosts a native child window and hands its handle to a VLC media player, so VLC draws into it
 * directly. The binding needs both a player and a window handle, and Attach and
 * CreateNativeControlCore each try Bind, so whichever runs second does the binding. Detach and
 * DestroyNativeControlCore both reset the player's window to zero. ApplyAspect turns the aspect
 * presets into VLC's own aspect settings, and SampleStats copies VLC's media statistics into
 * Stats.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using LibVLCSharp.Shared;

namespace NorviLia.Player;

// Control surface for VLC's native renderers: hosts a native window handle that
// VLC draws into directly.
public sealed class NativeVideoView : NativeControlHost, IVideoSurface
{
    /// <summary>
    /// True only while the player reports playing, not when a picture has actually been drawn.
    /// </summary>
    public bool HasFrame => _player?.IsPlaying == true;
    public event Action? FrameArrived;

    public string AspectMode { get; set; } = "Default";
    public VideoStats Stats { get; } = new();

    public nint Handle => _handle;
    public event Action? HandleCreated;

    MediaPlayer? _player;
    IntPtr _handle;

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        var h = base.CreateNativeControlCore(parent);
        _handle = h.Handle;
        // The native path has no size until SampleStats reads one, so it starts at 0x0.
        Stats.Reset(0, 0, "Native (VLC)");
        Bind();
        HandleCreated?.Invoke();
        return h;
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        // Detaches VLC before the window is destroyed; errors are ignored because the window is
        // going away anyway.
        if (_player != null) { try { SetHandle(_player, IntPtr.Zero); } catch { } }
        _handle = IntPtr.Zero;
        base.DestroyNativeControlCore(control);
    }

    public void Attach(MediaPlayer player)
    {
        if (ReferenceEquals(_player, player)) return;
        _player = player;
        Bind();
    }

    // Unbinds the window handle from the player before it goes away.
    public void Detach()
    {
        if (_player != null) { try { SetHandle(_player, IntPtr.Zero); } catch { } }
        _player = null;
    }

    void Bind()
    {
        // Does nothing until both exist.
        if (_player == null || _handle == IntPtr.Zero) return;
        try { SetHandle(_player, _handle); }
        catch (Exception ex) { Services.CrashLog.Write("native-hwnd", ex); }
    }

    static void SetHandle(MediaPlayer p, IntPtr h)
    {
        // Picks the player property per OS; on anything other than Windows or macOS the handle is
        // taken as an X11 window id and cut to 32 bits.
        if (OperatingSystem.IsWindows()) p.Hwnd = h;
        else if (OperatingSystem.IsMacOS()) p.NsObject = h;
        else p.XWindow = (uint)h;
    }

    /// <summary>
    /// Does nothing without a player, and AspectMode then keeps its old value. "Fill" forces the
    /// surface's own ratio, e.g. 1280.6 x 720 gives "1280:720"; any other string goes to VLC as the
    /// ratio text.
    /// </summary>
    public void ApplyAspect(string option, double surfaceW, double surfaceH)
    {
        if (_player == null) return;
        AspectMode = option;
        switch (option)
        {
            case "Default":
                _player.AspectRatio = null;
                _player.Scale = 0;
                break;
            case "Fill":
                _player.AspectRatio = surfaceW > 0 && surfaceH > 0
                    ? $"{(int)surfaceW}:{(int)surfaceH}" : null;
                break;
            default:
                _player.AspectRatio = option;
                break;
        }
    }

    public void SampleStats()
    {
        try
        {
            var m = _player?.Media;
            if (m == null) return;
            var st = m.Statistics;
            Stats.Decoded = st.DecodedVideo;
            Stats.Rendered = st.DisplayedPictures;
            Stats.Dropped = st.LostPictures;
            // Size(0) asks for the first video output; if it fails, Width and Height keep their
            // last values.
            if (_player is { VideoTrack: >= 0 })
            {
                uint w = 0, h = 0;
                if (_player.Size(0, ref w, ref h)) { Stats.Width = w; Stats.Height = h; }
            }
        }
        catch { }
    }
}
