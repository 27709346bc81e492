using System;
using System.IO;
using System.Threading.Tasks;

namespace NorviLia.Services;

/// <summary>
/// Appends unhandled errors and renderer failures to crash.log beside prefs.json.
/// </summary>
public static class CrashLog
{
    private static readonly object Gate = new();

    public static string File => Path.Combine(Prefs.Dir, "crash.log");

    public static void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Write("unhandled", ex);
        };
        TaskScheduler.UnobservedTaskException += (_, e) => Write("unobserved-task", e.Exception);
    }

    public static void Write(string tag, Exception ex)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Prefs.Dir);
                System.IO.File.AppendAllText(File, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {tag}: {ex}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
