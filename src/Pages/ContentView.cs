using System.ComponentModel;
using AsyncImageLoader;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NorviLia.Model;
using NorviLia.Player;
using NorviLia.Services;
using NorviLia.Views;

namespace NorviLia.Pages;

/// <summary>
/// Shows the screen for Store.Phase, the full player over it for a movie, an episode or a
/// catch-up programme, the parental PIN overlay, and the theme background behind them all.
/// </summary>
public class ContentView : UserControl
{
    private static AppStore Store => App.Store;
    private readonly Image _background = new() { Stretch = Stretch.UniformToFill };
    private readonly ContentControl _screen = new();
    private readonly Panel _playerHost = new();
    private readonly Panel _pin = new() { Background = Cards.Res("Black55"), IsVisible = false };
    private readonly TextBox _pinBox = new() { Classes = { "alleto" }, PasswordChar = '•', Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _pinError = new() { Classes = { "caption" }, Foreground = Cards.Res("Danger"), IsVisible = false };
    private CheckView? _check;
    private HomeView? _home;
    private SectionView? _section;

    public PlayerScreen? Player { get; private set; }
    public SectionView Section => _section ??= new SectionView();

    /// <summary>The full player while it is shown, else the section view while its live TV plays.</summary>
    public IKeyForwardTarget? KeyTarget => Player != null ? Player
        : Store.Phase == Phase.Section && Store.Section == Services.Section.Live && Store.NowPlaying is { Kind: MediaKind.Live } ? Section : null;

    public ContentView()
    {
        var ok = new Button { Classes = { "alleto" }, Content = new TextBlock { Text = "OK", FontWeight = FontWeight.Bold, Foreground = Cards.Res("Ink") } };
        var cancel = new Button { Classes = { "alleto", "outline" }, Content = new TextBlock { Text = "Cancel", FontWeight = FontWeight.Bold, Foreground = Cards.Res("Amber") } };
        ok.Click += (_, _) => SubmitPin();
        cancel.Click += (_, _) => Store.PinChallenge = null;
        _pinBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { SubmitPin(); e.Handled = true; } };
        _pin.Children.Add(new Border
        {
            Background = Cards.Res("Panel"), CornerRadius = new Avalonia.CornerRadius(18), Padding = new Avalonia.Thickness(28),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new TextBlock { Text = "Parental PIN", Classes = { "title3" } },
                    new TextBlock { Text = "This category is locked. Enter your PIN to open it.", Classes = { "dim" } },
                    _pinBox,
                    _pinError,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { ok, cancel } },
                },
            },
        });
        Content = new Panel { Children = { _background, _screen, _playerHost, _pin } };
        Store.PropertyChanged += OnStoreChanged;
        ShowPhase();
        ShowTheme();
    }

    private void OnStoreChanged(object? s, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AppStore.Phase): ShowPhase(); break;
            case nameof(AppStore.CurrentThemeUrl): ShowTheme(); break;
            case nameof(AppStore.PinChallenge): ShowPin(); break;
            case nameof(AppStore.NowPlayingUrl): ShowPlayer(); break;
        }
    }

    private void ShowPhase() => _screen.Content = Store.Phase switch
    {
        Phase.Check => _check ??= new CheckView(),
        Phase.Home => _home ??= new HomeView(),
        _ => Section,
    };

    private void ShowTheme() => ImageLoader.SetSource(_background, Store.CurrentThemeUrl);

    private void ShowPlayer()
    {
        // Live channels play inside the section view; everything else takes the full player.
        var url = Store.NowPlayingUrl;
        if (url != null && (Store.NowPlaying?.Kind != MediaKind.Live || Store.IsCatchupPlayback))
        {
            if (Player == null)
            {
                Player = new PlayerScreen();
                _playerHost.Children.Add(Player);
            }
            Player.Bind(url, Store.NowPlayingTitle);
        }
        else if (Player != null)
        {
            _playerHost.Children.Remove(Player);
            Player.Shutdown();
            Player = null;
        }
    }

    private void ShowPin()
    {
        _pin.IsVisible = Store.PinChallenge != null;
        _pinBox.Text = "";
        _pinError.IsVisible = false;
        if (_pin.IsVisible) _pinBox.Focus();
    }

    private void SubmitPin()
    {
        if (Store.PinChallenge is not { } action) return;
        if (_pinBox.Text != Store.ParentalPin)
        {
            _pinError.Text = "Wrong PIN. Try again.";
            _pinError.IsVisible = true;
            return;
        }
        Store.PinChallenge = null;
        action();
    }

    /// <summary>Tells the section view, if one was made, that the window's full screen changed.</summary>
    public void OnWindowFullscreenChanged(bool full) => _section?.OnWindowFullscreenChanged(full);

    /// <summary>Stops both players as the window closes.</summary>
    public void Shutdown()
    {
        Player?.Shutdown();
        _section?.ShutdownPlayer();
    }
}
