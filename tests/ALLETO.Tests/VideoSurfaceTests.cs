using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using NorviLia.Player;
using NorviLia.Services;
using Xunit;

namespace ALLETO.Tests;

public class VideoSurfaceTests
{
    [Fact]
    public void DestRect_letterboxes_pillarboxes_and_fill_crops()
    {
        var hd = new Size(1920, 1080);
        // 16:9 source in a 4:3 surface: bars above and below.
        Assert.Equal(new Rect(0, 37.5, 400, 225), VideoGeometry.DestRect(new Size(400, 300), hd, "Default"));
        // A 4:3 preset in a wide surface: bars left and right.
        Assert.Equal(new Rect(200, 0, 400, 300), VideoGeometry.DestRect(new Size(800, 300), hd, "4:3"));
        // Fill covers the surface; the overflow sits outside it and is cropped.
        var fill = VideoGeometry.DestRect(new Size(400, 300), hd, "Fill");
        Assert.Equal(300, fill.Height, 3);
        Assert.True(fill.X < 0 && fill.Width > 400);
    }

    [Fact]
    public void VisibleHeight_drops_macroblock_padding_only()
    {
        Assert.Equal(1080u, VideoGeometry.VisibleHeight(1920, 1088));
        Assert.Equal(1088u, VideoGeometry.VisibleHeight(1280, 1088));
    }

    static VideoSurfaceHost ShowHost(VideoRenderer r)
    {
        VideoSurfaceHost.ConfiguredRenderer = r;
        var host = new VideoSurfaceHost();
        new Window { Content = host, Width = 320, Height = 240 }.Show();
        Dispatcher.UIThread.RunJobs();
        return host;
    }

    [AvaloniaFact]
    public void Native_without_a_window_handle_falls_back_to_OpenGL_and_logs()
    {
        File.Delete(CrashLog.File);
        // Headless has no native control host, so no handle is ever created. (OpenGL then fails
        // too and the software surface follows; the next test covers that step.)
        var host = ShowHost(VideoRenderer.Native);
        Assert.IsNotType<NativeVideoView>(host.Children[0]);
        Assert.Contains("Native renderer failed: no native window handle; using OpenGL", File.ReadAllText(CrashLog.File));
    }

    [AvaloniaFact]
    public void OpenGL_without_a_context_falls_back_to_software_under_the_overlay()
    {
        // Headless Skia has no GPU interop, so GlVideoSurface reports Failed.
        var host = ShowHost(VideoRenderer.OpenGl);
        PlayerTests.Until(() => host.Children[0] is SoftwareVideoSurface);
        Assert.Same(host.Overlay, host.Children[^1]);
    }
}
