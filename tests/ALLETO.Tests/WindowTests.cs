using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NorviLia;
using NorviLia.Model;
using NorviLia.Services;
using NorviLia.Views;
using Xunit;

namespace ALLETO.Tests;

/// <summary>The window as the program joins it: screens by phase, the PIN overlay, settings.</summary>
public class WindowTests : IDisposable
{
    /// <summary>
    /// One store serves every test and window, so each test puts back what it changes: phase, PIN,
    /// playlist, stats.
    /// </summary>
    private static AppStore Store => App.Store;

    /// <summary>
    /// Runs after each test, passed or failed, while its headless session still stands. The views
    /// of every window the tests made stay subscribed to the shared store and play what it plays,
    /// so stopping the store's playback stops them all, closed windows included.
    /// </summary>
    public void Dispose()
    {
        Store.Stop();
        // Lets the stop finish on the UI thread before the next test starts.
        Dispatcher.UIThread.RunJobs();
    }

    private static T? Find<T>(Control root) where T : Control => root.GetLogicalDescendants().OfType<T>().FirstOrDefault();

    /// <summary>
    /// Raises Click directly, with no pointer input or hit testing involved.
    /// </summary>
    private static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Throws when no button holds that text, so a changed label fails here.
    /// </summary>
    private static Button ButtonWithText(Control root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    [AvaloniaFact]
    public void Window_opens_on_the_check_screen_and_follows_the_phase()
    {
        // Set before the window is made, so it opens on the check screen.
        Store.Phase = Phase.Check;
        var w = new MainWindow();
        w.Show();
        Assert.NotNull(Find<CheckView>(w));
        Store.Phase = Phase.Home;
        Assert.NotNull(Find<HomeView>(w));
        Assert.Null(Find<CheckView>(w));
        Store.Phase = Phase.Section;
        Assert.NotNull(Find<SectionView>(w));
        // Put back to Check, the phase the other tests start from.
        Store.Phase = Phase.Check;
        w.Close();
    }

    [AvaloniaFact]
    public void Adult_category_opens_only_with_the_right_pin()
    {
        var w = new MainWindow();
        w.Show();
        Store.Section = Section.Live;
        // Kept to prove that a pending or refused PIN leaves the selection as it was.
        var before = Store.SelectedCategory;
        var adult = new Category("adult-1", "Adult XXX");
        Store.SelectCategory(adult);
        Assert.NotNull(Store.PinChallenge);
        Assert.Same(before, Store.SelectedCategory);

        // Only a visible bullet-masked box is taken, so a hidden password box elsewhere in the
        // tree is never picked.
        var box = w.GetLogicalDescendants().OfType<TextBox>().First(t => t.PasswordChar == '•' && t.IsEffectivelyVisible);
        // Assumes the stored PIN is not "0000".
        box.Text = "0000";
        Click(ButtonWithText(w, "OK"));
        Assert.NotNull(Store.PinChallenge);
        Assert.Same(before, Store.SelectedCategory);

        box.Text = Store.ParentalPin;
        Click(ButtonWithText(w, "OK"));
        Assert.Null(Store.PinChallenge);
        Assert.Equal(adult, Store.SelectedCategory);

        // Choosing the same category again raises a new challenge; Cancel clears it without a PIN.
        Store.SelectCategory(adult);
        Click(ButtonWithText(w, "Cancel"));
        Assert.Null(Store.PinChallenge);
        w.Close();
    }

    [AvaloniaFact]
    public void Settings_pin_page_checks_current_length_and_match_then_saves()
    {
        // A known PIN to check against; the original value is put back at the end.
        Store.ParentalPin = "123456";
        var w = new SettingsWindow();
        w.Show();
        Click(ButtonWithText(w, Store.T("parent_control", "Parental Control")));
        var boxes = w.GetLogicalDescendants().OfType<TextBox>().ToList();
        // Relies on the page listing its boxes in this order: current, new, confirm.
        var (current, pin, confirm) = (boxes[0], boxes[1], boxes[2]);
        var save = ButtonWithText(w, "Save PIN");
        string Error() => w.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Classes.Contains("caption") && !t.Classes.Contains("dim") && t.IsVisible).Text!;

        // The checks come in this order: current PIN, then length, then match; each step fixes
        // only the field that failed before.
        current.Text = "999999"; pin.Text = "4321"; confirm.Text = "4321";
        Click(save);
        Assert.Equal("Current PIN is wrong.", Error());
        current.Text = "123456"; pin.Text = "12"; confirm.Text = "12";
        Click(save);
        Assert.Equal("PIN must be at least 4 digits.", Error());
        pin.Text = "4321"; confirm.Text = "4322";
        Click(save);
        Assert.Equal("PINs don't match.", Error());
        confirm.Text = "4321";
        Click(save);
        Assert.Equal("4321", Store.ParentalPin);
        // Also written to prefs, which live in the tests' config folder.
        Assert.Equal("4321", Prefs.GetString("alleto.pin"));
        Store.ParentalPin = "123456";
        w.Close();
    }

    [AvaloniaFact]
    public void Check_screen_ignores_a_blank_server()
    {
        Store.Phase = Phase.Check;
        var w = new MainWindow();
        w.Show();
        var check = Find<CheckView>(w)!;
        // Whitespace only counts as blank: no connect starts and no error is shown.
        check.FindControl<TextBox>("HostBox")!.Text = "  ";
        Click(check.FindControl<Button>("ConnectBtn")!);
        Assert.False(Store.Connecting);
        Assert.Null(Store.ConnectError);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Full_player_comes_up_for_a_movie_not_a_live_channel_and_goes_away_on_exit()
    {
        var w = new MainWindow();
        w.Show();
        // The check screen's start-up status call would otherwise replace the playlist set here.
        await StandIn.Until(() => Store.StatusLoaded);
        Store.Playlist = new Playlist("http://127.0.0.1:1", "u", "p");
        await Store.PlayAsync(new MediaItem { Kind = MediaKind.Live, Id = "4", Name = "Channel" });
        // A live channel plays in place, with no full player.
        Assert.Null(Find<PlayerScreen>(w));
        await Store.PlayAsync(new MediaItem { Kind = MediaKind.Movie, Id = "5", Name = "Clip", ContainerExt = "mkv" });
        Assert.NotNull(Find<PlayerScreen>(w));
        Store.ExitPlayer();
        Assert.Null(Find<PlayerScreen>(w));
        // Cleared so later tests see no playlist.
        Store.Playlist = null;
        w.Close();
    }

    /// <summary>The window on a section of alice's playlist, as the check and home screens lead there.</summary>
    private static async Task<(MainWindow, SectionView)> ShowSection(Section section)
    {
        // Started first, as the check screen's status call goes to StandIn.Root.
        await StandIn.Start();
        Store.Phase = Phase.Check;
        var w = new MainWindow();
        w.Show();
        await StandIn.Until(() => Store.StatusLoaded);
        await Store.ConnectManualAsync(StandIn.Root, "alice", "secret");
        await Store.OpenSectionAsync(section);
        // Items arrive asynchronously; the RunJobs after the wait lets the list take them up.
        await StandIn.Until(() => Store.Items.Count > 0);
        Dispatcher.UIThread.RunJobs();
        return (w, Find<SectionView>(w)!);
    }

    private static void Leave(MainWindow w)
    {
        // Returns the shared store to home and the check phase for the tests that follow.
        Store.GoHome();
        Store.Phase = Phase.Check;
        w.Close();
    }

    [AvaloniaFact]
    public async Task In_movies_Down_reaches_the_category_list()
    {
        var (w, view) = await ShowSection(Section.Movies);
        var list = view.FindControl<ListBox>("CategoryList")!;
        var index = list.SelectedIndex;
        // Focus on the selected item so that Down goes to the list.
        list.ContainerFromIndex(index)!.Focus();
        w.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
        Assert.Equal(index + 1, list.SelectedIndex);
        // The store follows the list's selection asynchronously, hence the wait.
        await StandIn.Until(() => Store.SelectedCategory == Store.Categories[index + 1]);
        Leave(w);
    }

    [AvaloniaFact]
    public async Task A_double_click_on_the_live_video_goes_full_screen_and_a_grid_section_leaves_it()
    {
        var (w, view) = await ShowSection(Section.Live);
        await StandIn.Until(() => Store.NowPlaying != null);
        Dispatcher.UIThread.RunJobs();
        var video = view.FindControl<Control>("LiveVideo")!;
        // Window coordinates, as hit testing and the pointer events use them.
        var centre = video.TranslatePoint(new Point(video.Bounds.Width / 2, video.Bounds.Height / 2), w)!.Value;
        // The headless mouse counts clicks by wall-clock time, which a loaded machine stretches
        // past the double-click interval; these presses carry their click count themselves.
        var target = (Interactive)w.InputHitTest(centre)!;
        var mouse = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
        var left = new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed);
        for (int clicks = 1; clicks <= 2; clicks++)
        {
            // The second press carries a click count of 2, which makes it the double click.
            target.RaiseEvent(new PointerPressedEventArgs(target, mouse, w, centre, 0, left, KeyModifiers.None, clicks));
            // Each press is released, so the second one starts a new click.
            target.RaiseEvent(new PointerReleasedEventArgs(target, mouse, w, centre, 0, PointerPointProperties.None, KeyModifiers.None, MouseButton.Left));
        }
        Assert.Equal(WindowState.FullScreen, w.WindowState);
        // A grid section leaves the live full screen without bringing back the live-only panes.
        await Store.OpenSectionAsync(Section.Movies);
        Assert.False(view.FindControl<Control>("LiveMiddle")!.IsVisible);
        Assert.False(view.FindControl<Control>("LiveDivider")!.IsVisible);
        // Put back to Normal before closing so the next window is not affected.
        w.WindowState = WindowState.Normal;
        Leave(w);
    }

    [AvaloniaFact]
    public void Window_keys_switch_full_screen_and_the_stats()
    {
        var w = new MainWindow();
        w.Show();
        w.KeyPress(Key.F11, RawInputModifiers.None, PhysicalKey.F11, null);
        Assert.Equal(WindowState.FullScreen, w.WindowState);
        w.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.Equal(WindowState.Normal, w.WindowState);
        // Kept and restored, since the store outlives this window.
        var stats = Store.ShowStats;
        w.KeyPress(Key.I, RawInputModifiers.None, PhysicalKey.I, "i");
        Assert.Equal(!stats, Store.ShowStats);
        Store.ShowStats = stats;
        w.Close();
    }
}
