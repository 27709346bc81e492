using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using LibVLCSharp.Shared;

namespace NorviLia.Player;

// Software render path: VLC converts to BGRA (RV32) in CPU memory and we copy
// each picture into a WriteableBitmap that Avalonia draws like any image. No
// GPU needed, so it works wherever Avalonia itself renders.
public sealed class SoftwareVideoSurface : Control, IVideoSurface
{
    MediaPlayer? _player;
    nint _buf;                 // VLC's picture, one BGRA plane
    WriteableBitmap? _bmp;     // latest finished picture
    uint _w, _h;
    bool _hasFrame, _newFrame, _detached;
    string _aspect = "Default";
    readonly object _gate = new();

    // The delegates must be held strongly — VLC keeps the raw pointers.
    readonly MediaPlayer.LibVLCVideoFormatCb _formatCb;
    readonly MediaPlayer.LibVLCVideoCleanupCb _cleanupCb;
    readonly MediaPlayer.LibVLCVideoLockCb _lockCb;
    readonly MediaPlayer.LibVLCVideoUnlockCb _unlockCb;
    readonly MediaPlayer.LibVLCVideoDisplayCb _displayCb;

    public string AspectMode { get => _aspect; set { _aspect = value; InvalidateVisual(); } }
    public bool HasFrame => _hasFrame;
    public VideoStats Stats { get; } = new();
    public event Action? FrameArrived;

    public SoftwareVideoSurface()
    {
        _formatCb = VideoFormat;
        _cleanupCb = VideoCleanup;
        _lockCb = VideoLock;
        _unlockCb = (_, _, _) => { };
        _displayCb = VideoDisplay;
        // "Fill" draws past the edges; the overflow is cropped.
        ClipToBounds = true;
    }

    public void Attach(MediaPlayer player)
    {
        if (ReferenceEquals(_player, player)) return;
        _player = player;
        // Must be set before Play so the first open(vmem) sees it.
        player.SetVideoFormatCallbacks(_formatCb, _cleanupCb);
        player.SetVideoCallbacks(_lockCb, _unlockCb, _displayCb);
    }

    public void Detach()
    {
        _player = null;
        lock (_gate)
        {
            _hasFrame = false;
            _detached = true;
        }
        InvalidateVisual();
    }

    // decode thread
    unsafe uint VideoFormat(ref nint opaque, nint chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        Marshal.Copy("RV32"u8.ToArray(), 0, chroma, 4);
        // One plane of 4 bytes per pixel; VLC scales nothing, it only converts.
        ((uint*)Unsafe.AsPointer(ref pitches))[0] = width * 4;
        ((uint*)Unsafe.AsPointer(ref lines))[0] = height;
        lock (_gate)
        {
            if (_buf != 0) Marshal.FreeHGlobal(_buf);
            _buf = Marshal.AllocHGlobal((int)(width * 4 * height));
            _w = width; _h = height;
            _detached = false;
            // RV32 is B,G,R,X in memory on little-endian machines, i.e. Bgra8888 without alpha.
            _bmp = new WriteableBitmap(new PixelSize((int)width, (int)height), new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Opaque);
            Stats.Reset(width, height, "Software RV32");
        }
        return 1;
    }

    void VideoCleanup(ref nint opaque)
    {
        lock (_gate)
        {
            if (_buf != 0) Marshal.FreeHGlobal(_buf);
            _buf = 0;
        }
    }

    unsafe nint VideoLock(nint opaque, nint planes)
    {
        lock (_gate)
        {
            *(nint*)planes = _buf;
            return _buf;
        }
    }

    // decode thread: copies here so the UI thread never waits for a whole picture copy.
    unsafe void VideoDisplay(nint opaque, nint picture)
    {
        lock (_gate)
        {
            if (_detached || _buf == 0 || _bmp == null) return;
            using (var fb = _bmp.Lock())
            {
                // The bitmap's rows may be padded, so copy row by row.
                long row = _w * 4;
                for (int y = 0; y < _h; y++)
                    Buffer.MemoryCopy((byte*)_buf + y * row, (byte*)fb.Address + y * fb.RowBytes, fb.RowBytes, row);
            }
            if (_newFrame) Stats.Dropped++; // previous picture was never drawn
            _newFrame = true;
            _hasFrame = true;
            Stats.Decoded++;
            FrameArrived?.Invoke();
        }
        Dispatcher.UIThread.Post(InvalidateVisual, DispatcherPriority.Render);
    }

    public override void Render(DrawingContext context)
    {
        lock (_gate)
        {
            if (!_hasFrame || _bmp == null) return;
            var visible = VideoGeometry.VisibleHeight(_w, _h);
            var dest = VideoGeometry.DestRect(Bounds.Size, new Size(_w, visible), _aspect);
            context.DrawImage(_bmp, new Rect(0, 0, _w, visible), dest);
            if (_newFrame) { Stats.Rendered++; _newFrame = false; }
        }
    }
}
