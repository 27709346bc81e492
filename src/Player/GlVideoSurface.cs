using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using LibVLCSharp.Shared;
using NorviLia.Services;

namespace NorviLia.Player
{
    // OpenGL render path: VLC decodes and hands us NV12 pictures in CPU memory;
    // we upload the two planes as textures and draw a fullscreen quad. That keeps
    // the image inside the app's own composition tree.
    public sealed class GlVideoSurface : OpenGlControlBase, IVideoSurface
    {
        MediaPlayer? _player;

        // VLC writes into one buffer while we upload from the other.
        nint _buf0, _buf1;     // unmanaged, one NV12 picture
        int _writeIdx;         // buffer VLC is currently filling
        bool _frontReady;      // a finished picture waiting to upload
        bool _hasFrame;
        /// <summary>
        /// Set by Detach and cleared by VideoFormat, so frames after detaching are not shown until
        /// VLC negotiates a new format.
        /// </summary>
        bool _detached;        // detached from the player; ignore frames until the next format

        uint _w, _h, _pitch;   // current picture
        /// <summary>
        /// Compared with _w/_h so texture storage is reallocated only when the picture size
        /// changes.
        /// </summary>
        uint _texW, _texH;     // texture storage allocated so far
        /// <summary>
        /// Still set when the next picture arrives means the previous one was overwritten before it
        /// was drawn; that counts as a drop.
        /// </summary>
        bool _newFrame;        // a new picture arrived since the last draw

        public string AspectMode
        {
            get => GetValue(AspectModeProperty);
            set => SetValue(AspectModeProperty, value);
        }

        public static readonly StyledProperty<string> AspectModeProperty =
            AvaloniaProperty.Register<GlVideoSurface, string>(nameof(AspectMode), "Default");

        public bool HasFrame => _hasFrame;
        public VideoStats Stats { get; } = new();
        public event Action? FrameArrived;
        public event Action<string>? Failed;

        readonly object _gate = new();

        static readonly bool Debug = Environment.GetEnvironmentVariable("ALLETO_VLC_DEBUG") == "1";

        // The delegates must be held strongly — VLC keeps the raw pointers.
        readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoFormatCb _formatCb;
        readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoCleanupCb _cleanupCb;
        readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoLockCb _lockCb;
        readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoUnlockCb _unlockCb;
        readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoDisplayCb _displayCb;

        // GL state, created on the render thread.
        int _program, _texY, _texUV, _vao;
        int _uRect, _uTexY, _uTexUV;
        bool _glOk;
        string _rendererName = "";

        const int GL_TEXTURE_2D = 0x0DE1;
        const int GL_TEXTURE0 = 0x84C0;
        const int GL_TEXTURE1 = 0x84C1;
        const int GL_UNPACK_ALIGNMENT = 0x0CF5;
        const int GL_UNPACK_ROW_LENGTH = 0x0CF2;
        const int GL_UNSIGNED_BYTE = 0x1401;
        const int GL_RED = 0x1903;
        const int GL_RG = 0x8227;
        const int GL_R8 = 0x8229;
        const int GL_RG8 = 0x822B;
        const int GL_LINEAR = 0x2601;
        const int GL_CLAMP_TO_EDGE = 0x812F;
        const int GL_TEXTURE_MIN_FILTER = 0x2801;
        const int GL_TEXTURE_MAG_FILTER = 0x2800;
        const int GL_TEXTURE_WRAP_S = 0x2802;
        const int GL_TEXTURE_WRAP_T = 0x2803;
        const int GL_COLOR_BUFFER_BIT = 0x4000;
        const int GL_TRIANGLE_STRIP = 5;

        /// <summary>
        /// The delegates are captured once here so the same instances are passed to VLC and stay
        /// alive as long as this control.
        /// </summary>
        public GlVideoSurface()
        {
            _formatCb = VideoFormat;
            _cleanupCb = VideoCleanup;
            _lockCb = VideoLock;
            _unlockCb = VideoUnlock;
            _displayCb = VideoDisplay;
            ClipToBounds = true;
        }

        // ------------------------------------------------------------ lifecycle

        public void Attach(MediaPlayer player)
        {
            // Re-attaching the same player would re-register callbacks mid-playback; that is
            // skipped.
            if (ReferenceEquals(_player, player))
                return;
            _player = player;
            // Must be set before SetAspectRatio/Play so the first open(vmem) sees it.
            player.SetVideoFormatCallbacks(_formatCb, _cleanupCb);
            player.SetVideoCallbacks(_lockCb, _unlockCb, _displayCb);
        }

        public void Detach()
        {
            // Stop new frames landing before the player frees our buffers.
            _player = null;
            lock (_gate)
            {
                _frontReady = false;
                _hasFrame = false;
                _detached = true;
            }
            // Redraws so the last picture is no longer shown.
            RequestNextFrameRendering();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == AspectModeProperty || change.Property == BoundsProperty)
                RequestNextFrameRendering();
        }

        // ---------------------------------------------------------- VLC vmem

        // decode thread. Return the decoded size so VLC scales to it.
        unsafe uint VideoFormat(ref nint opaque, nint chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
        {
            // VLC wants the four-character chroma code.
            Marshal.Copy(System.Text.Encoding.ASCII.GetBytes("NV12"), 0, chroma, 4);

            // Downscale anything wider than 4K so the upload stays bounded.
            if (width > 3840)
            {
                // Keeps the aspect ratio: 7680x4320 becomes 3840x2160.
                height = (uint)(height * 3840.0 / width);
                width = 3840;
            }
            // NV12's chroma plane is half height, so keep the height even.
            if ((height & 1) == 1) height += 1;
            // Rounded up to a multiple of 32: width 1920 stays 1920, 1921 becomes 1952.
            // VisibleHeight later recovers visible rows from padded heights.
            uint pitch = (width + 31) & ~31u;
            uint lns = (height + 31) & ~31u;
            unsafe
            {
                uint* p = (uint*)Unsafe.AsPointer(ref pitches);
                uint* l = (uint*)Unsafe.AsPointer(ref lines);
                p[0] = pitch; l[0] = lns;
                // The UV plane holds interleaved U and V at half width, so its byte pitch equals
                // the Y pitch.
                p[1] = pitch; l[1] = lns / 2; // interleaved UV, half width x half height
            }

            lock (_gate)
            {
                // A format change can arrive mid-play; old buffers are freed under the lock so
                // VideoLock never hands out a freed pointer.
                FreeBuffers();
                _detached = false;
                _w = width; _h = height; _pitch = pitch;
                // Example: 1920x1080 gives pitch 1920 and 1088 lines, so 1920*1088 + 1920*544 =
                // 3,133,440 bytes per buffer.
                int size = (int)(pitch * lns + pitch * (lns / 2));
                _buf0 = Marshal.AllocHGlobal(size);
                _buf1 = Marshal.AllocHGlobal(size);
                _writeIdx = 0;
                _frontReady = false;
                Stats.Reset(width, height, "GL NV12" + (_rendererName.Length > 0 ? " · " + _rendererName : ""));
            }
            if (Debug)
                Console.Error.WriteLine($"[gl-vmem] format {width}x{height} pitch {pitch}");
            // A nonzero return tells VLC the format was accepted.
            return 1;
        }

        // decode (libvlc) thread — not render: VLC tears vmem video down during stop/open.
        void VideoCleanup(ref nint opaque)
        {
            lock (_gate)
            {
                FreeBuffers();
                _frontReady = false;
            }
        }

        // decode thread
        unsafe nint VideoLock(nint opaque, nint planes)
        {
            lock (_gate)
            {
                nint buf = _writeIdx == 0 ? _buf0 : _buf1;
                nint* p = (nint*)planes;
                p[0] = buf;
                // The same 32-aligned line count as VideoFormat, so the UV plane starts right
                // after the padded Y plane.
                p[1] = buf + (nint)(_pitch * ((_h + 31) & ~31u)); // NV12: planes abut
                return buf;
            }
        }

        void VideoUnlock(nint opaque, nint picture, nint planes)
        {
        }

        // decode thread
        void VideoDisplay(nint opaque, nint picture)
        {
            lock (_gate)
            {
                // Frames after Detach or after buffers were freed are not counted or shown.
                if (_detached || _buf0 == IntPtr.Zero)
                    return;
                if (_newFrame) Stats.Dropped++; // previous frame never reached the GPU
                // Flips so VLC's next picture goes into the other buffer while this one is
                // uploaded.
                _writeIdx ^= 1;
                _frontReady = true;
                _newFrame = true;
                if (!_hasFrame && Debug)
                    Console.Error.WriteLine("[gl-vmem] first frame");
                _hasFrame = true;
                Stats.Decoded++;
                FrameArrived?.Invoke();
            }
            // Posted to the UI thread: this runs on VLC's decode thread.
            Avalonia.Threading.Dispatcher.UIThread.Post(RequestNextFrameRendering, Avalonia.Threading.DispatcherPriority.Render);
        }

        void FreeBuffers()
        {
            if (_buf0 != IntPtr.Zero) Marshal.FreeHGlobal(_buf0);
            if (_buf1 != IntPtr.Zero) Marshal.FreeHGlobal(_buf1);
            // Zeroed so a second free (cleanup after a format change) is a no-op.
            _buf0 = _buf1 = IntPtr.Zero;
        }

        // ------------------------------------------------------------- render

        // Releases the GL objects; the next init recreates them.
        protected override void OnOpenGlDeinit(GlInterface gl)
        {
            if (_program != 0) gl.DeleteProgram(_program);
            if (_texY != 0) gl.DeleteTexture(_texY);
            if (_texUV != 0) gl.DeleteTexture(_texUV);
            _program = _texY = _texUV = 0;
            // Zeroing the stored size forces texture storage to be reallocated after the context
            // is recreated.
            _texW = _texH = 0;
            _glOk = false;
        }

        protected override void OnOpenGlRender(GlInterface gl, int fb) { } // TEMP
    }
}
