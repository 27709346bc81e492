using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using Avalonia.Rendering.Composition;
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

        // GL state, created on the UI thread (OnOpenGlInit).
        int _program, _texY, _texUV, _vao;
        int _uRect, _uTexY, _uTexUV;
        bool _glOk;
        string _rendererName = "";
        // GL entry points GlInterface does not wrap, looked up in OnOpenGlInit.
        nint _pixelStorei, _texSubImage2D, _uniform4f, _uniform1i;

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
        const int GL_RENDERER = 0x1F01;
        const int GL_FRAMEBUFFER = 0x8D40;
        const int GL_VERTEX_SHADER = 0x8B31;
        const int GL_FRAGMENT_SHADER = 0x8B30;

        // No vertex buffer: the four corners of the strip come from gl_VertexID, and uRect
        // (left, top, right, bottom in clip space) places them.
        const string VertexSrc = @"
uniform vec4 uRect;
out vec2 vUv;
void main() {
    vec2 c = vec2(float(gl_VertexID & 1), float(gl_VertexID >> 1));
    vUv = c;
    gl_Position = vec4(mix(uRect.x, uRect.z, c.x), mix(uRect.y, uRect.w, c.y), 0.0, 1.0);
}";

        // BT.709 limited range to RGB; Y in the R8 plane, interleaved U/V in the RG8 plane.
        const string FragmentSrc = @"
uniform sampler2D uTexY;
uniform sampler2D uTexUV;
in vec2 vUv;
out vec4 fragColor;
void main() {
    float y = (texture(uTexY, vUv).r - 0.0625) * 1.1644;
    vec2 uv = texture(uTexUV, vUv).rg - 0.5;
    fragColor = vec4(y + 1.7927 * uv.y, y - 0.2132 * uv.x - 0.5329 * uv.y, y + 2.1124 * uv.x, 1.0);
}";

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

        // OpenGlControlBase only logs when it gets no context (no GPU interop: headless, or
        // Avalonia rendering in software on X11), so the same precondition is checked here and
        // reported through Failed.
        protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            var compositor = ElementComposition.GetElementVisual(this)?.Compositor;
            if (compositor == null || await compositor.TryGetCompositionGpuInterop() == null)
                Failed?.Invoke("no OpenGL context (compositor has no GPU interop)");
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
            if (_vao != 0) gl.DeleteVertexArray(_vao);
            _program = _texY = _texUV = _vao = 0;
            // Zeroing the stored size forces texture storage to be reallocated after the context
            // is recreated.
            _texW = _texH = 0;
            _glOk = false;
        }

        protected override void OnOpenGlInit(GlInterface gl)
        {
            _rendererName = gl.GetString(GL_RENDERER) ?? "";
            _pixelStorei = gl.GetProcAddress("glPixelStorei");
            _texSubImage2D = gl.GetProcAddress("glTexSubImage2D");
            _uniform4f = gl.GetProcAddress("glUniform4f");
            _uniform1i = gl.GetProcAddress("glUniform1i");

            // GLES 3 on EGL/ANGLE, desktop GL on GLX/WGL/macOS; gl_VertexID and texture() need
            // GLSL 1.30+, and core profiles (3.2+) want 1.50.
            var header = GlVersion.Type == GlProfileType.OpenGLES ? "#version 300 es\nprecision mediump float;\n"
                : GlVersion.Major * 10 + GlVersion.Minor >= 32 ? "#version 150\n" : "#version 130\n";
            int vs = gl.CreateShader(GL_VERTEX_SHADER), fs = gl.CreateShader(GL_FRAGMENT_SHADER);
            var err = gl.CompileShaderAndGetError(vs, header + VertexSrc)
                      ?? gl.CompileShaderAndGetError(fs, header + FragmentSrc);
            if (err == null)
            {
                _program = gl.CreateProgram();
                gl.AttachShader(_program, vs);
                gl.AttachShader(_program, fs);
                err = gl.LinkProgramAndGetError(_program);
            }
            gl.DeleteShader(vs);
            gl.DeleteShader(fs);
            if (err != null)
            {
                if (Debug) Console.Error.WriteLine("[gl] " + err);
                Failed?.Invoke("GL shader: " + err);
                return;
            }
            _uRect = gl.GetUniformLocationString(_program, "uRect");
            _uTexY = gl.GetUniformLocationString(_program, "uTexY");
            _uTexUV = gl.GetUniformLocationString(_program, "uTexUV");
            _texY = NewTexture(gl);
            _texUV = NewTexture(gl);
            // Core profiles refuse to draw without a bound vertex array, even an empty one.
            _vao = gl.GenVertexArray();
            _glOk = true;
        }

        static int NewTexture(GlInterface gl)
        {
            int t = gl.GenTexture();
            gl.BindTexture(GL_TEXTURE_2D, t);
            gl.TexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MIN_FILTER, GL_LINEAR);
            gl.TexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MAG_FILTER, GL_LINEAR);
            gl.TexParameteri(GL_TEXTURE_2D, GL_TEXTURE_WRAP_S, GL_CLAMP_TO_EDGE);
            gl.TexParameteri(GL_TEXTURE_2D, GL_TEXTURE_WRAP_T, GL_CLAMP_TO_EDGE);
            return t;
        }

        // UI thread (Avalonia calls this from its composition update).
        protected override unsafe void OnOpenGlRender(GlInterface gl, int fb)
        {
            double scale = VisualRoot?.RenderScaling ?? 1;
            gl.BindFramebuffer(GL_FRAMEBUFFER, fb);
            gl.Viewport(0, 0, Math.Max(1, (int)(Bounds.Width * scale)), Math.Max(1, (int)(Bounds.Height * scale)));
            gl.ClearColor(0, 0, 0, 1);
            gl.Clear(GL_COLOR_BUFFER_BIT);
            if (!_glOk)
                return;

            var pixelStorei = (delegate* unmanaged<int, int, void>)_pixelStorei;
            var texSubImage2D = (delegate* unmanaged<int, int, int, int, int, int, int, int, nint, void>)_texSubImage2D;
            uint visible;
            lock (_gate)
            {
                if (!_hasFrame || _texW == 0 && !_frontReady)
                    return;
                visible = VideoGeometry.VisibleHeight(_w, _h);
                if (_frontReady)
                {
                    int w = (int)_w, h = (int)visible, cw = (w + 1) / 2;
                    if (_texW != _w || _texH != _h)
                    {
                        gl.BindTexture(GL_TEXTURE_2D, _texY);
                        gl.TexImage2D(GL_TEXTURE_2D, 0, GL_R8, w, h, 0, GL_RED, GL_UNSIGNED_BYTE, IntPtr.Zero);
                        gl.BindTexture(GL_TEXTURE_2D, _texUV);
                        gl.TexImage2D(GL_TEXTURE_2D, 0, GL_RG8, cw, h / 2, 0, GL_RG, GL_UNSIGNED_BYTE, IntPtr.Zero);
                        _texW = _w; _texH = _h;
                    }
                    // The finished buffer is the one VLC is not writing into.
                    nint buf = (_writeIdx ^ 1) == 0 ? _buf0 : _buf1;
                    nint uvPlane = buf + (nint)(_pitch * ((_h + 31) & ~31u));
                    pixelStorei(GL_UNPACK_ALIGNMENT, 1);
                    // Rows are _pitch bytes apart: _pitch R8 texels for Y, _pitch/2 RG8 texels for UV.
                    pixelStorei(GL_UNPACK_ROW_LENGTH, (int)_pitch);
                    gl.BindTexture(GL_TEXTURE_2D, _texY);
                    texSubImage2D(GL_TEXTURE_2D, 0, 0, 0, w, h, GL_RED, GL_UNSIGNED_BYTE, buf);
                    pixelStorei(GL_UNPACK_ROW_LENGTH, (int)_pitch / 2);
                    gl.BindTexture(GL_TEXTURE_2D, _texUV);
                    texSubImage2D(GL_TEXTURE_2D, 0, 0, 0, cw, h / 2, GL_RG, GL_UNSIGNED_BYTE, uvPlane);
                    pixelStorei(GL_UNPACK_ROW_LENGTH, 0);
                    _frontReady = false;
                    _newFrame = false;
                    Stats.Rendered++;
                }
            }

            // DestRect is in DIPs from the top-left; clip space runs -1..1 from the bottom-left.
            var d = VideoGeometry.DestRect(Bounds.Size, new Size(_texW, visible), AspectMode);
            double bw = Bounds.Width, bh = Bounds.Height;
            gl.UseProgram(_program);
            ((delegate* unmanaged<int, float, float, float, float, void>)_uniform4f)(_uRect,
                (float)(d.X / bw * 2 - 1), (float)(1 - d.Y / bh * 2),
                (float)(d.Right / bw * 2 - 1), (float)(1 - d.Bottom / bh * 2));
            var uniform1i = (delegate* unmanaged<int, int, void>)_uniform1i;
            uniform1i(_uTexY, 0);
            uniform1i(_uTexUV, 1);
            gl.ActiveTexture(GL_TEXTURE0);
            gl.BindTexture(GL_TEXTURE_2D, _texY);
            gl.ActiveTexture(GL_TEXTURE1);
            gl.BindTexture(GL_TEXTURE_2D, _texUV);
            gl.ActiveTexture(GL_TEXTURE0);
            gl.BindVertexArray(_vao);
            gl.DrawArrays(GL_TRIANGLE_STRIP, 0, 4);
            gl.BindVertexArray(0);
            Stats.Sample();
        }
    }
}
