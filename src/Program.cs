/*
 * Entry point that runs install and update hooks, installs crash logging and allows one running
 * instance through a named mutex. Only then does it start Avalonia with the classic desktop
 * lifetime.
 */
using Avalonia;
using NorviLia.Services;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.MaterialDesign;
using Velopack;

namespace NorviLia;

static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Must run first: handles Velopack install/update hooks on relaunch
        VelopackApp.Build().Run();
        CrashLog.Install();
        _single = new System.Threading.Mutex(true, @"app.alleto.player.windows", out bool fresh);
        // When another process already owns the named mutex, fresh is false and this launch
        // returns 0 without opening a window.
        if (!fresh) return 0;
        try { return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args); }
        finally { _single.ReleaseMutex(); }
    }

    private static System.Threading.Mutex? _single;

    public static AppBuilder BuildAvaloniaApp()
    {
        IconProvider.Current.Register<MaterialDesignIconProvider>();
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }
}
