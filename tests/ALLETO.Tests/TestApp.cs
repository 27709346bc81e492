using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using NorviLia;
using Xunit;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.MaterialDesign;

[assembly: AvaloniaTestApplication(typeof(ALLETO.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALLETO.Tests;

public static class TestApp
{
    /// <summary>The tests' own config folder, so a user's prefs are never touched.</summary>
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "alleto-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(ConfigDir, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigDir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(ConfigDir, "local"));
        // Endpoints reads the service root once, so it is pointed at the stand-in's port up front.
        Environment.SetEnvironmentVariable("ALLETO_SERVICE", StandIn.Root);
        // The config folder also holds the test clips; it goes when the run ends.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(ConfigDir, true);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        IconProvider.Current.Register<MaterialDesignIconProvider>();
        return AppBuilder.Configure<App>().UseSkia().WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
