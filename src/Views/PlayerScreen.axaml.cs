/*
 * Builds a full-screen player overlay in code and layers it over a video surface, driving playback
 * through a PlayerController and the shared AppStore. The controller's PropertyChanged updates the
 * play icon, slider and time labels. The store's PropertyChanged updates the title, the episode
 * strip and the skip-step icons. A single `_chrome` flag governs the title and transport bars:
 * taps toggle it, pointer movement shows it, and a four-second timer hides it only while playing.
 * Catch-up playback never seeks inside the stream; it builds a fresh URL at a whole minute and
 * publishes it through Store.NowPlayingUrl, tracking the programme offset in `_catchupBaseSec`.
 * Bind starts or refreshes playback, and Shutdown stops the timers and releases the video surface
 * and controller.
 */
namespace NorviLia.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorviLia.Player;
using NorviLia.Services;
using Projektanker.Icons.Avalonia;

/// <summary>
/// Full-screen player view with transport controls, track pickers and an
/// episode strip for the active series.
/// </summary>
public partial class PlayerScreen : UserControl, IKeyForwardTarget
{
    /// <summary>
    /// Owns playback state; every transport, time and track update in this view comes from its
    /// PropertyChanged, and Shutdown disposes it.
    /// </summary>
    private readonly PlayerController _controller = new();
    /// <summary>
    /// Last URL given to Bind; a later Bind with an equal URL refreshes the UI without restarting
    /// playback.
    /// </summary>
    private Uri? _url;
    /// <summary>
    /// Title passed to Bind, used whenever Store.NowPlayingTitle is empty.
    /// </summary>
    private string _title = "";
    /// <summary>
    /// Programme offset in seconds at which the current catch-up stream starts; set by CatchupSeek
    /// and kept across Bind during catch-up, e.g. a seek to minute 12 gives 720, so a stream time
    /// of 35 s shows as 755 s elapsed.
    /// </summary>
    private double _catchupBaseSec;
    /// <summary>
    /// Starts true to match the bars, which are visible when built.
    /// </summary>
    private bool _chrome = true;
    /// <summary>
    /// Stamped each time the chrome appears so a tap within 600 ms of that cannot hide it again.
    /// </summary>
    private DateTime _chromeShownAt = DateTime.UtcNow;
    /// <summary>
    /// Auto-hide countdown; RestartHide resets it to the full four seconds.
    /// </summary>
    private readonly DispatcherTimer _hide;

    // Overlay tree built in code and layered over the video surface.
    private readonly Panel _root = new();
    /// <summary>
    /// The two gradient bars that ToggleChrome shows and hides together.
    /// </summary>
    private readonly Border _top, _bottom;
    private readonly TextBlock _titleText;
    private readonly Slider _slider;
    private readonly TextBlock _time, _length;
    private readonly Icon _playIcon, _backIcon, _fwdIcon;
    /// <summary>
    /// Hidden until RefreshStrip finds a season to show.
    /// </summary>
    private readonly ScrollViewer _stripScroller;
    private readonly StackPanel _strip;

    private readonly PlayerOverlay _overlay;
    private readonly TextBlock _statsText = new()
    {
        FontSize = 11,
        Foreground = Cards.Res("Amber"),
        FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace"),
    };
    /// <summary>
    /// Shown only while Store.ShowStats is set, re-checked on each stats tick.
    /// </summary>
    private readonly Border _statsBox;
    private readonly DispatcherTimer _statsTimer;

    private AppStore Store => App.Store;
    /// <summary>
    /// True from a press on the slider until its release; while set, position updates leave the
    /// slider value alone.
    /// </summary>
    private bool _sliderDragging;

    /// <summary>
    /// One border reused by all three pickers; OpenPicker replaces its content on every open.
    /// </summary>
    private readonly Border _picker;
    /// <summary>
    /// Title of the open picker, so pressing the same button again closes it rather than rebuilding
    /// it.
    /// </summary>
    private string? _pickerKey;

    /// <summary>
    /// A null Pick makes a dimmed, non-clickable row, used for the "No audio tracks" and "No
    /// subtitles" placeholders.
    /// </summary>
    private sealed record PickerOption(string Label, bool Selected, Action? Pick);

    /// <summary>
    /// Builds the overlay in code; Video is only touched after InitializeComponent, near the end.
    /// </summary>
    public PlayerScreen()
    {
        _titleText = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            // Literal white rather than Theme "Text": this gradient sits over
            // video and stays dark in both themes.
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _slider = new Slider
        {
            Minimum = 0,
            Maximum = 1,
            Classes = { "alleto" },
            VerticalAlignment = VerticalAlignment.Center,
        };
        _time = new TextBlock { FontSize = 11, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Width = 52 };
        _length = new TextBlock
        {
            FontSize = 11,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 52,
            TextAlignment = TextAlignment.Right,
        };
        _playIcon = new Icon { Value = "mdi-play", FontSize = 30, Foreground = Brushes.White };
        _backIcon = new Icon { Value = "mdi-rewind-30", FontSize = 24, Foreground = Brushes.White };
        _fwdIcon = new Icon { Value = "mdi-fast-forward-30", FontSize = 24, Foreground = Brushes.White };
        _stripScroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            IsVisible = false,
        };
        _strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        _picker = new()
        {
            IsVisible = false,
            Width = 280,
            MaxHeight = 380,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new(0, 0, 16, 96),
            Padding = new(8),
            Background = Cards.Res("Panel"),
            CornerRadius = new(12),
            BorderBrush = Cards.Res("White10"),
            BorderThickness = new(1),
        };
        // Loads the markup part of this control, which the Video references further down rely on.
        InitializeComponent();
        _overlay = new PlayerOverlay(_controller, "Couldn't play this stream",
            "The provider may be offline or this title isn't available.");
        _statsBox = new Border
        {
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new(12, 84, 0, 0),
            Background = Cards.Res("Black55"),
            CornerRadius = new(6),
            Padding = new(8, 4),
            Child = _statsText,
        };
        var back = new Button { Classes = { "back" } };
        // Leaving the player goes through the store rather than this view.
        back.Click += (_, _) => Store.ExitPlayer();
        _top = new Border
        {
            Padding = new(16, 36, 16, 16),
            VerticalAlignment = VerticalAlignment.Top,
            Background = new LinearGradientBrush
            {
                StartPoint = new(0, 0, RelativeUnit.Relative),
                EndPoint = new(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new(Color.Parse("#B3000000"), 0),
                    new(Colors.Transparent, 1),
                },
            },
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children = { back, _titleText },
            },
        };

        _stripScroller.Content = _strip;
        // Time label, stretching slider and length label in columns 0, 1 and 2; `_time` stays in
        // the default column 0.
        var sliderRow = new Grid
        {
            ColumnDefinitions = new("Auto,*,Auto"),
            ColumnSpacing = 10,
            Children = { _time },
        };
        Grid.SetColumn(_slider, 1);
        sliderRow.Children.Add(_slider);
        Grid.SetColumn(_length, 2);
        sliderRow.Children.Add(_length);
        // Track drags so playback ticks don't fight the thumb mid-scrub.
        _slider.AddHandler(PointerPressedEvent, (_, _) => { _sliderDragging = true; _controller.IsSeeking = true; },
            RoutingStrategies.Tunnel, false);
        // Handlers run in the tunnel phase so the slider sees press and release before its inner
        // parts handle them; the seek is committed only if the press started a drag, and IsSeeking
        // is cleared first.
        _slider.AddHandler(PointerReleasedEvent, (_, _) =>
        {
            if (_sliderDragging)
            {
                _sliderDragging = false;
                _controller.IsSeeking = false;
                CommitSeek();
            }
        }, RoutingStrategies.Tunnel, false);

        // Both skip buttons move by JumpStep, 30 s normally or 60 s during catch-up.
        var backBtn = IconButton(_backIcon, () => Skip(-1));
        var play = IconButton(_playIcon, () => _controller.TogglePlay());
        var fwd = IconButton(_fwdIcon, () => Skip(1));
        // Each picker gets a factory, called on every open, so the list reflects the tracks and
        // selection at that moment.
        var audio = PickerButton("mdi-waveform", "Audio", AudioOptions);
        var subs = PickerButton("mdi-closed-caption-outline", "Subtitles", SubtitleOptions);
        var aspect = PickerButton("mdi-aspect-ratio", "Aspect ratio", AspectOptions);
        // Does nothing when the top level is not a MainWindow.
        var full = IconButton(new Icon { Value = "mdi-fullscreen", FontSize = 24, Foreground = Brushes.White },
            () => (TopLevel.GetTopLevel(this) as MainWindow)?.ToggleFullscreen());
        var buttons = new Grid
        {
            ColumnDefinitions = new("Auto,*,Auto"),
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, Children = { backBtn, play, fwd } },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 18,
                    Children = { audio, subs, aspect, full },
                },
            },
        };
        // Moves the right-hand button group into column 2, so the star column between them pushes
        // it to the right edge.
        Grid.SetColumn(buttons.Children[1], 2);

        _bottom = new Border
        {
            Padding = new(16),
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = new LinearGradientBrush
            {
                StartPoint = new(0, 0, RelativeUnit.Relative),
                EndPoint = new(0, 1, RelativeUnit.Relative),
                GradientStops = { new(Colors.Transparent, 0), new(Color.Parse("#BF000000"), 1) },
            },
            Child = new StackPanel
            {
                Spacing = 10,
                Children = { _stripScroller, sliderRow, buttons },
            },
        };

        // The whole surface double-taps to toggle full-screen and toggles the
        // chrome on a single tap; clicks landing on the buttons above are
        // theirs, not ours.
        var surface = new Panel { Background = Brushes.Transparent };
        // Only left-button releases count; an open picker is closed instead of toggling the
        // chrome.
        surface.PointerReleased += (_, e) =>
        {
            Dbg($"tap released btn={e.InitialPressMouseButton} chrome={_chrome} age={(DateTime.UtcNow - _chromeShownAt).TotalMilliseconds:0}");
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            if (_picker.IsVisible) { ClosePicker(); return; }
            // Touch -> click conversion produces a bogus follow-up press
            // right after the chrome appears; that one shouldn't hide it.
            if (_chrome && (DateTime.UtcNow - _chromeShownAt).TotalMilliseconds < 600) return;
            ToggleChrome();
        };
        surface.DoubleTapped += (_, _) => (TopLevel.GetTopLevel(this) as MainWindow)?.ToggleFullscreen();
        // Later children draw above earlier ones: the tap surface sits at the bottom so the bars
        // and picker get their clicks, and the stats box is topmost.
        _root.Children.Add(surface);
        _root.Children.Add(_overlay);
        _root.Children.Add(_top);
        _root.Children.Add(_bottom);
        _root.Children.Add(_picker);
        _root.Children.Add(_statsBox);

        // Re-reads Store.ShowStats every second, so turning stats on or off takes up to a second;
        // stats are sampled only while shown.
        _statsTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) =>
        {
            _statsBox.IsVisible = Store.ShowStats;
            if (_statsBox.IsVisible)
            {
                Video.SampleStats();
                _statsText.Text = $"{Video.Stats}  hw={_controller.Player.EnableHardwareDecoding}";
            }
        });

        // Any pointer movement brings the chrome back and restarts the countdown.
        _root.PointerMoved += (_, _) => { if (!_chrome) ToggleChrome(); RestartHide(); };
        // Tunnel phase so presses on buttons, which handle their own clicks, still restart the
        // countdown.
        _root.AddHandler(PointerPressedEvent, (_, _) => RestartHide(), RoutingStrategies.Tunnel, false);
        // Video frames are forwarded to the controller and the overlay is hosted inside the video
        // surface's own overlay panel.
        Video.Attach(_controller.Player);
        Video.FrameArrived += _controller.OnFrame;
        Video.Overlay.Children.Add(_root);
        _controller.PropertyChanged += OnPlayerChanged;
        Store.PropertyChanged += OnStoreChanged;
        // Hides only while playing, with no picker open and the pointer over neither bar; when
        // paused the chrome stays up.
        _hide = new DispatcherTimer(TimeSpan.FromSeconds(4), DispatcherPriority.Background, (_, _) =>
        {
            if (_chrome && _controller.IsPlaying && !_picker.IsVisible
                && !_bottom.IsPointerOver && !_top.IsPointerOver)
                ToggleChrome();
        });
    }

    private static Button IconButton(Control icon, Action onClick)
    {
        var b = new Button { Content = icon, Classes = { "plain" }, VerticalAlignment = VerticalAlignment.Center };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Pressing the button of the picker already open closes it; pressing another replaces the
    /// picker's content and key.
    /// </summary>
    private Button PickerButton(string icon, string title, Func<List<PickerOption>> options)
    {
        var b = new Button
        {
            Content = new Icon { Value = icon, FontSize = 22, Foreground = Brushes.White },
            Classes = { "plain" },
            VerticalAlignment = VerticalAlignment.Center,
        };
        b.Click += (_, _) =>
        {
            if (_picker.IsVisible && _pickerKey == title) { ClosePicker(); return; }
            OpenPicker(title, options());
        };
        return b;
    }

    /// <summary>
    /// Builds a header and one row per option; clickable rows run their Pick and then close the
    /// picker.
    /// </summary>
    private void OpenPicker(string title, List<PickerOption> options)
    {
        _pickerKey = title;
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Classes = { "dim" },
            Margin = new(10, 6, 10, 8),
        });
        foreach (var o in options)
        {
            var row = new Grid { ColumnDefinitions = new("*,Auto") };
            row.Children.Add(new TextBlock
            {
                Text = o.Label,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = o.Pick is null ? Cards.Res("TextDim")
                           : o.Selected ? Cards.Res("Ink") : Cards.Res("Text"),
            });
            if (o.Selected)
            {
                var check = new Icon { Value = "mdi-check", FontSize = 15, Foreground = Cards.Res("Ink"), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(check, 1);
                row.Children.Add(check);
            }
            var inner = new Border
            {
                Child = row,
                Padding = new(10, 8),
                CornerRadius = new(8),
                Background = o.Selected ? Cards.Res("Amber") : Brushes.Transparent,
            };
            // Placeholder rows are added as plain borders, so they cannot be clicked.
            if (o.Pick is null)
            {
                panel.Children.Add(inner);
                continue;
            }
            var pick = o.Pick;
            var btn = new Button { Content = inner, Classes = { "plain" }, HorizontalAlignment = HorizontalAlignment.Stretch };
            btn.Click += (_, _) => { pick(); ClosePicker(); };
            panel.Children.Add(btn);
        }
        // Showing the picker forces the chrome visible and stops the countdown so the menu stays
        // open until dismissed.
        _picker.Child = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        _picker.IsVisible = true;
        if (!_chrome) ToggleChrome();
        _hide.Stop();
        Dbg($"picker open {title} ({options.Count})");
    }

    private void ClosePicker()
    {
        _picker.IsVisible = false;
        _pickerKey = null;
        // Restarting the countdown here lets the chrome hide again after a choice.
        RestartHide();
    }

    private List<PickerOption> AudioOptions()
    {
        var tracks = _controller.AudioTracks;
        if (tracks.Count == 0)
            return new() { new("No audio tracks", false, null) };
        // The current track is the one whose Id equals the player's AudioTrack.
        var cur = _controller.Player.AudioTrack;
        return tracks.Select(t => new PickerOption(t.Name, t.Id == cur, () => _controller.SelectAudio(t.Id))).ToList();
    }

    private List<PickerOption> SubtitleOptions()
    {
        var tracks = _controller.SubtitleTracks;
        // All returns true for an empty list too, so no tracks also gives the placeholder;
        // otherwise entries with a negative Id are still listed.
        if (tracks.All(t => t.Id < 0))
            return new() { new("No subtitles", false, null) };
        var cur = _controller.Player.Spu;
        return tracks.Select(t => new PickerOption(t.Name, t.Id == cur, () => _controller.SelectSubtitle(t.Id))).ToList();
    }

    /// <summary>
    /// The aspect choice is stored on the video surface, not the controller, and selection compares
    /// its AspectMode string.
    /// </summary>
    private List<PickerOption> AspectOptions() =>
        PlayerController.AspectOptions
            .Select(a => new PickerOption(a, Video.AspectMode == a, () => Video.AspectMode = a))
            .ToList();

    /// <summary>
    /// Refreshes title, strip and skip icons on every call but restarts playback only for a new
    /// URL; during catch-up the offset and slider set by CatchupSeek are kept, so elapsed time
    /// continues from the chosen minute.
    /// </summary>
    public void Bind(Uri url, string title)
    {
        _title = title;
        // Episode strips reuse this control: prefer the (possibly updated) now-playing title over the row's own.
        _titleText.Text = string.IsNullOrEmpty(Store.NowPlayingTitle) ? title : Store.NowPlayingTitle;
        _overlay.LoadingText = "Loading " + _titleText.Text + "…";
        RefreshStrip();
        RefreshJumpIcons();
        if (url != _url)
        {
            _url = url;
            if (!Store.IsCatchupPlayback)
            {
                _catchupBaseSec = 0;
                _slider.Value = 0;
            }
            _controller.Play(url, Store.IsCatchupPlayback);
        }
        // A new Bind always shows the chrome and starts a fresh countdown.
        if (!_chrome) ToggleChrome();
        RestartHide();
    }

    /// <summary>Stops background timers and detaches the video surface.</summary>
    public void Shutdown()
    {
        _hide.Stop();
        _statsTimer.Stop();
        Store.PropertyChanged -= OnStoreChanged;
        // The overlay is removed and the surface detached before the controller that owns the
        // player is disposed.
        Video.Overlay.Children.Remove(_root);
        Video.Detach();
        _controller.Dispose();
    }

    private void OnStoreChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The strip needs rebuilding on episode changes; the skip icons follow catch-up mode.
        switch (e.PropertyName)
        {
            // Same fallback as Bind: an empty store title shows the title from the last Bind.
            case nameof(AppStore.NowPlayingTitle):
                _titleText.Text = string.IsNullOrEmpty(Store.NowPlayingTitle) ? _title : Store.NowPlayingTitle;
                break;
            // Both the current episode and the season list change what the strip shows, so either
            // rebuilds it.
            case nameof(AppStore.NowPlayingEpisode):
                RefreshStrip();
                break;
            case nameof(AppStore.SeasonEpisodes):
                RefreshStrip();
                break;
            case nameof(AppStore.IsCatchupPlayback):
                RefreshJumpIcons();
                break;
        }
    }

    private void OnPlayerChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(PlayerController.IsPlaying):
                _playIcon.Value = _controller.IsPlaying ? "mdi-pause" : "mdi-play";
                // Pausing brings the chrome back, and the hide timer will not hide it again until
                // playback resumes.
                if (!_controller.IsPlaying && !_chrome) ToggleChrome();
                break;
            case nameof(PlayerController.Position):
                // Catch-up slider tracks elapsed programme time; the time label still takes libVLC.
                if (!_sliderDragging && !Store.IsCatchupPlayback) _slider.Value = _controller.Position;
                UpdateTimeLabels();
                break;
            case nameof(PlayerController.TimeText):
            case nameof(PlayerController.LengthText):
                UpdateTimeLabels();
                break;
        }
    }

    /// <summary>Catch-up ticks are stream-relative; time since the programme start is what the viewer sees.</summary>
    private void UpdateTimeLabels()
    {
        // Catch-up shows time since the programme start, e.g. offset 720 plus 35 s over a 3600 s
        // duration puts the slider at 755/3600, about 0.21; the clamp holds it within 0 to 1 if
        // the stream runs past the duration.
        if (Store.IsCatchupPlayback)
        {
            _time.Text = PlayerController.Hms(CatchupElapsed);
            _length.Text = PlayerController.Hms(Store.CatchupDurationSec);
            if (!_sliderDragging && Store.CatchupDurationSec > 0)
                _slider.Value = Math.Clamp(CatchupElapsed / Store.CatchupDurationSec, 0, 1);
        }
        else
        {
            _time.Text = _controller.TimeText;
            _length.Text = _controller.LengthText;
        }
    }

    /// <summary>Catch-up steps a minute at a time; match the face to the step the skip buttons use.</summary>
    private void RefreshJumpIcons()
    {
        // JumpStep is only ever 60 or 30, so any step other than 60 shows the 30-second icons.
        var step = JumpStep;
        _backIcon.Value = step == 60 ? "mdi-rewind-60" : "mdi-rewind-30";
        _fwdIcon.Value = step == 60 ? "mdi-fast-forward-60" : "mdi-fast-forward-30";
    }

    /// <summary>Full season strip for episode navigation; the current row is highlighted.</summary>
    private void RefreshStrip()
    {
        // The strip is rebuilt from scratch every time; the season, current episode and parent
        // item must all be present for it to show.
        _strip.Children.Clear();
        var show = Store.NowPlayingEpisode is not null && Store.SeasonEpisodes.Count > 0 && Store.NowPlaying is not null;
        _stripScroller.IsVisible = show;
        if (!show)
            return;
        foreach (var ep in Store.SeasonEpisodes)
        {
            // The current tile is matched by episode Id and drawn in Amber with Ink text.
            var current = Store.NowPlayingEpisode?.Id == ep.Id;
            var tile = new Border
            {
                CornerRadius = new(12),
                Padding = new(10, 6),
                Background = current ? Cards.Res("Amber") : Cards.Res("White12"),
                Child = new TextBlock
                {
                    Text = ep.ShortTitle,
                    FontSize = 11,
                    Foreground = current ? Cards.Res("Ink") : Brushes.White,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 200,
                },
            };
            var btn = new Button { Content = tile, Classes = { "plain" } };
            btn.Click += (_, _) =>
            {
                // Reads the parent at click time, not when the strip was built, and does nothing
                // if nothing is playing by then.
                if (Store.NowPlaying is not { } parent)
                    return;
                Store.PlayEpisode(ep, parent);
            };
            _strip.Children.Add(btn);
        }
    }

    private static void Dbg(string s)
    {
        // Logging happens only when the environment variable is exactly "1", and it goes to
        // standard error.
        if (Environment.GetEnvironmentVariable("ALLETO_VLC_DEBUG") == "1")
            Console.Error.WriteLine("[player-ui] " + s);
    }

    /// <summary>
    /// Show or hide the title bar, transport and episode strip; an open
    /// picker closes with them and the pointer is hidden while they are away.
    /// </summary>
    private void ToggleChrome()
    {
        _chrome = !_chrome;
        Dbg($"chrome -> {_chrome}");
        // Only the show direction stamps the time used by the 600 ms tap guard.
        if (_chrome) _chromeShownAt = DateTime.UtcNow;
        _top.IsVisible = _chrome;
        _bottom.IsVisible = _chrome;
        // Hiding closes an open picker directly, without ClosePicker, so the countdown is not
        // restarted.
        if (!_chrome && _picker.IsVisible)
        {
            _picker.IsVisible = false;
            _pickerKey = null;
        }
        // The pointer is hidden whenever the chrome is hidden and restored when it returns.
        Cursor = _chrome ? Cursor.Default : new Cursor(StandardCursorType.None);
    }

    private void RestartHide()
    {
        // Stopping before starting resets the interval, so the chrome hides four seconds after the
        // last activity.
        _hide.Stop();
        _hide.Start();
    }

    /// <summary>
    /// Catch-up steps a minute at a time; everything else 30 seconds.
    /// </summary>
    private int JumpStep => Store.IsCatchupPlayback ? 60 : 30;

    /// <summary>Position from programme start during catch-up.</summary>
    private double CatchupElapsed => _catchupBaseSec + _controller.TimeSec;

    public void TogglePlay() => _controller.TogglePlay();

    /// <summary>
    /// Only Space, M, Left and Right are marked handled; other keys return unhandled.
    /// </summary>
    public void ForwardKey(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Space: TogglePlay(); break;
            case Key.M: ToggleMute(); break;
            case Key.Left: Skip(-1); break;
            case Key.Right: Skip(1); break;
            default: return;
        }
        e.Handled = true;
    }

    public void ToggleMute() => _controller.ToggleMute();

    /// <summary>
    /// Catch-up skips go through a whole-minute reload, e.g. elapsed 755 plus 60 gives 815, minute
    /// 13; otherwise the controller jumps by plus or minus 30 s.
    /// </summary>
    public void Skip(int direction)
    {
        var delta = direction * JumpStep;
        if (Store.IsCatchupPlayback)
            CatchupSeek(CatchupElapsed + delta);
        else
            _controller.Jump(delta);
        RestartHide();
    }

    /// <summary>
    /// During catch-up the slider fraction scales to programme seconds, e.g. 0.5 of 3600 gives
    /// 1800, minute 30.
    /// </summary>
    private void CommitSeek()
    {
        if (Store.IsCatchupPlayback)
            CatchupSeek(_slider.Value * Store.CatchupDurationSec);
        else
            _controller.Seek(_slider.Value);
    }

    /// <summary>Catch-up seeking: a fresh URL keyed on whole minutes, clamped to 0…duration-60.</summary>
    private void CatchupSeek(double seconds)
    {
        // Clamped to 0 through duration minus 60 and truncated to a minute, e.g. 3590 of 3600
        // gives minute 59; a duration under 60 s or a negative target gives minute 0.
        var minute = (int)(Math.Max(0, Math.Min(seconds, Store.CatchupDurationSec - 60)) / 60);
        var url = Store.CatchupUrlBuilder?.Invoke(minute);
        // With no builder or no URL, the offset and slider stay unchanged.
        if (url is null)
            return;
        // Offset and slider snap to the minute boundary before the new URL is published, e.g.
        // minute 59 gives 3540 s and a slider value of 0.983.
        _catchupBaseSec = minute * 60d;
        _slider.Value = Store.CatchupDurationSec > 0 ? _catchupBaseSec / Store.CatchupDurationSec : 0;
        Store.NowPlayingUrl = url;
    }
}
