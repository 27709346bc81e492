/*
 * Holds one shared AppStore for the process. On a classic desktop lifetime it shows the main
 * window bound to that store, ends the app when that window closes and starts an update check.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using NorviLia.Services;
using NorviLia.Views;

namespace NorviLia;

public class App : Application
{
    /// <summary>
    /// Created once when App is first used, and passed to the main window as its DataContext.
    /// </summary>
    public static AppStore Store { get; } = new AppStore();

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow { DataContext = Store };
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            Updater.CheckAsync();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
