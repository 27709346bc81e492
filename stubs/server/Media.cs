// Stand-in for the device service and the Xtream-style provider panel: generates the clips and PNGs it serves with ffmpeg, on first use, cached on disk.
using System.Collections.Concurrent;
using System.Diagnostics;

sealed class Media(string dir)
{
    public const int ClipSeconds = 24;
    static readonly ConcurrentDictionary<string, Lazy<Task<string>>> Jobs = new();

    // file: "live.ts", "movie.mp4", "movie.mkv", "episode.mp4", "episode.mkv" or "img/<name>.png".
    public Task<string> Get(string file)
    {
        var path = Path.Combine(dir, file);
        if (File.Exists(path)) return Task.FromResult(path);
        var job = Jobs.GetOrAdd(path, _ => new Lazy<Task<string>>(() => Task.Run(() => Make(path, file))));
        job.Value.ContinueWith(_ => Jobs.TryRemove(path, out var _)); // done (file on disk) or failed (retry next time)
        return job.Value;
    }

    static string Make(string path, string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Write under a temporary name with the same extension, then move, so other processes never see half a file.
        var tmp = Path.Combine(Path.GetDirectoryName(path)!, $".tmp{Environment.ProcessId}-{Path.GetFileName(path)}");
        var srt = tmp + ".srt";
        var ext = Path.GetExtension(file).TrimStart('.');
        var enc = $"-t {ClipSeconds} -c:v libx264 -preset ultrafast -pix_fmt yuv420p -b:v 300k -g 50 -c:a aac -b:a 64k".Split(' ');
        string[] args;
        if (file.StartsWith("img/"))
            args = Image(Path.GetFileNameWithoutExtension(file));
        else if (file == "live.ts")
            args = [.. "-f lavfi -i testsrc2=s=640x360:r=25 -f lavfi -i sine=frequency=440:sample_rate=48000".Split(' '), .. enc, "-f", "mpegts"];
        else if (file.StartsWith("episode."))
            args = [.. "-f lavfi -i testsrc=s=640x360:r=25 -f lavfi -i sine=frequency=550:sample_rate=48000".Split(' '), .. enc,
                .. "-metadata:s:a:0 language=eng".Split(' ')];
        else if (file.StartsWith("movie."))
        {
            File.WriteAllText(srt, string.Join("\n", Enumerable.Range(0, 4).Select(i =>
                $"{i + 1}\n00:00:{i * 6 + 1:00},000 --> 00:00:{i * 6 + 5:00},000\nEnglish subtitle line {i + 1}\n")));
            args = [.. "-f lavfi -i smptehdbars=s=640x360:r=25 -f lavfi -i sine=frequency=440:sample_rate=48000 -f lavfi -i sine=frequency=880:sample_rate=48000 -i".Split(' '), srt,
                .. "-map 0:v -map 1:a -map 2:a -map 3:s".Split(' '), .. enc, "-c:s", ext == "mp4" ? "mov_text" : "srt",
                .. "-metadata:s:a:0 language=eng -metadata:s:a:0 title=English -metadata:s:a:1 language=deu -metadata:s:a:1 title=Deutsch -metadata:s:s:0 language=eng -metadata:s:s:0 title=English".Split(' '),
                .. (ext == "mp4" ? new[] { "-movflags", "+faststart" } : [])];
        }
        else throw new FileNotFoundException(file);

        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var a in (string[])["-hide_banner", "-loglevel", "error", "-nostdin", "-y", .. args, tmp]) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        File.Delete(srt);
        if (p.ExitCode != 0) throw new InvalidOperationException($"ffmpeg failed for {file}: {err}");
        File.Move(tmp, path, true);
        return path;
    }

    // Size from the name's prefix (ch = logo, mv/sr/ss = poster, ep = still, anything else = background); colour from the name.
    static string[] Image(string name)
    {
        uint h = 2166136261;
        foreach (var c in name) h = (h ^ c) * 16777619;
        string c1 = $"0x{h & 0xFFFFFF | 0x303030:X6}", c2 = $"0x{(h >> 8) & 0xFFFFFF:X6}";
        var size = name[..Math.Min(2, name.Length)] switch { "ch" => "256x256", "mv" or "sr" or "ss" => "300x450", "ep" => "480x270", _ => "1280x720" };
        var src = size == "1280x720" ? $"gradients=s={size}:c0={c1}:c1={c2}:seed={h % 1000}" : $"color=c={c1}:s={size}";
        return ["-f", "lavfi", "-i", src, "-frames:v", "1", "-update", "1"];
    }
}
