/*
 * Drives the player end to end without a display. A clip is built with ffmpeg under the test
 * config folder and played through a PlayerController, which gets its frames from a software
 * VideoSurfaceHost. Each expected state is awaited by pumping the Avalonia dispatcher and render
 * timer until it holds. An ffmpeg executable that the process can start is a precondition.
 */
using System.Diagnostics;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using NorviLia.Player;
using Xunit;

namespace ALLETO.Tests;

public class PlayerTests
{
    /// <summary>Pumps the dispatcher (and the headless render timer) until the condition holds.</summary>
    internal static void Until(Func<bool> done, int seconds = 15)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            // The deadline is checked before each pump, so a condition that never holds fails the
            // test after the given seconds instead of hanging, and one that already holds returns
            // at once without pumping.
            Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out");
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    /// <summary>8 s 320x240 mkv with audio tracks eng/deu and one subtitle track.</summary>
    static Uri MakeClip()
    {
        var dir = Directory.CreateDirectory(Path.Combine(TestApp.ConfigDir, "clip")).FullName;
        File.WriteAllText(Path.Combine(dir, "s.srt"), "1\n00:00:00,500 --> 00:00:07,000\nHello\n");
        var clip = Path.Combine(dir, "c.mkv");
        var ff = Process.Start(new ProcessStartInfo("ffmpeg",
            "-v error -y -f lavfi -i testsrc=size=320x240:rate=25:duration=8 -f lavfi -i sine=f=440:d=8 " +
            "-f lavfi -i sine=f=660:d=8 -i s.srt -map 0 -map 1 -map 2 -map 3 -c:v libx264 -preset ultrafast " +
            "-c:a aac -c:s srt -metadata:s:a:0 language=eng -metadata:s:a:1 language=deu c.mkv")
        { WorkingDirectory = dir })!;
        ff.WaitForExit();
        // A non-zero exit means the clip is missing or broken, so the test stops here instead of
        // timing out later in Until.
        Assert.Equal(0, ff.ExitCode);
        return new Uri(clip);
    }

    [AvaloniaFact]
    public void Plays_a_clip_pauses_seeks_and_lists_its_tracks()
    {
        // The software surface decodes through VLC's vmem callbacks, so no display is needed.
        VideoSurfaceHost.ConfiguredRenderer = VideoRenderer.Software;
        var host = new VideoSurfaceHost();
        using var c = new PlayerController();
        host.Attach(c.Player);
        host.FrameArrived += c.OnFrame;
        c.Play(MakeClip(), false);

        Until(() => c.IsPlaying && c.TimeSec > 1 && c.Position > 0.1);
        Assert.False(c.IsLoading);
        Assert.True(host.Stats.Decoded > 0);
        // VLC lists a "Disable" entry (id -1) besides the clip's own tracks.
        Until(() => c.AudioTracks.Count(t => t.Id >= 0) == 2 && c.SubtitleTracks.Count(t => t.Id >= 0) == 1);
        Assert.Contains(c.AudioTracks, t => t.Name.Contains("German"));
        Assert.Contains(c.SubtitleTracks, t => t.Id == -1);

        // The time is read before the jump so that the next check measures movement from where
        // playback was.
        var before = c.TimeSec;
        c.Jump(3);
        // Jump(3) is accepted once the time is at least 2.5 s past the earlier reading, which
        // leaves half a second of tolerance.
        Until(() => c.TimeSec >= before + 2.5);
        c.Seek(0.05);
        Until(() => c.TimeSec < 1.5);

        c.TogglePlay();
        Until(() => !c.IsPlaying);
        host.Detach();
    }
}
