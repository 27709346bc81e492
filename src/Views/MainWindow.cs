using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using NorviLia.Pages;

namespace NorviLia.Views;

/// <summary>
/// The one window: holds the content view, switches full screen (F11, Escape to leave) and passes
/// other keys on to the active player.
/// </summary>
public class MainWindow : Window
{
    public ContentView View { get; } = new();

    public MainWindow()
    {
        Title = "ALLETO";
        Width = 1280;
        Height = 760;
        MinWidth = 960;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Cards.Res("Ink");
        if (Application.Current?.FindResource("UiFont") is Avalonia.Media.FontFamily font) FontFamily = font;
        Icon = new WindowIcon(new Bitmap(AssetLoader.Open(new Uri("avares://ALLETO/Assets/icon_256.png"))));
        Content = View;
        // Tunnelled, so arrow keys reach the player before focus navigation takes them.
        AddHandler(KeyDownEvent, OnKey, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        Closing += (_, _) => View.Shutdown();
    }

    public void ToggleFullscreen()
    {
        WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
        View.OnWindowFullscreenChanged(WindowState == WindowState.FullScreen);
    }

    private void OnKey(object? s, KeyEventArgs e)
    {
        if (e.Handled) return;
        if (e.Key == Key.F11) ToggleFullscreen();
        else if (e.Key == Key.Escape && WindowState == WindowState.FullScreen) ToggleFullscreen();
        // Typing in a text box keeps its keys.
        else if (e.Source is TextBox) return;
        else if (e.Key == Key.I) App.Store.ShowStats = !App.Store.ShowStats;
        else { View.KeyTarget?.ForwardKey(e); return; }
        e.Handled = true;
    }
}
