/*
 * Builds a settings window that replaces its root list with one page at a time and puts the list
 * back when Back is pressed. BuildRoot fills the root list with rows made by Row. Open swaps the
 * list for a freshly built page, and OnBack clears that page and rebuilds the list. Option pages
 * redraw themselves after a tap by calling Open again with a new copy of the same page. All values
 * are read from and written to the shared App.Store, except the video renderer, which lives in a
 * static on VideoSurfaceHost.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using NorviLia.Model;
using NorviLia.Services;
using Projektanker.Icons.Avalonia;

namespace NorviLia.Views;

/// Native settings: a root list of rows, each one opens its page in place (section "X" → back "X").
/// Every subpage is built and laid out from scratch on open, like iOS UINavigationController.
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        // The root list must be filled right after the XAML controls exist, because RootRows is
        // named in that markup.
        InitializeComponent();
        BuildRoot();
        // Rebuilds the root rows whenever a value shown as row detail changes (theme name, live
        // sort title, language), so the list stays current even while a subpage is open. A theme
        // page still waiting for the theme list is drawn again once the list arrives. The handler
        // is removed when the window closes, so Store does not keep closed windows.
        System.ComponentModel.PropertyChangedEventHandler onChange = (_, e) =>
        {
            if (e.PropertyName is nameof(AppStore.ThemeIndex) or nameof(AppStore.Themes)
                or nameof(AppStore.LiveSortIndex) or nameof(AppStore.LanguageCode))
                BuildRoot();
            // The check against Page.Content makes the redraw happen only while the loading view
            // is still on screen. After Back sets Content to null, or after another page replaces
            // it, the Themes change no longer reopens anything.
            if (e.PropertyName == nameof(AppStore.Themes) && _themesLoading != null && Page.Content == _themesLoading)
                Open(PageTitle.Text ?? "", ThemePage());
        };
        Store.PropertyChanged += onChange;
        Closed += (_, _) => Store.PropertyChanged -= onChange;
    }

    /// <summary>
    /// Read from App.Store on every access, so this window keeps no copy of the store.
    /// </summary>
    private AppStore Store => App.Store;
    // The loading view the theme page last showed, while the theme list was still empty.
    private Control? _themesLoading;
    /// <summary>
    /// Pairs of language code and display name, in the order LanguagePage lists them. The code is
    /// what gets compared with and written to Store.LanguageCode.
    /// </summary>
    private static readonly (string code, string name)[] Langs = new[]
    {
        ("en", "English"),  ("hr", "Hrvatski"), ("de", "Deutsch"),     ("fr", "Français"),
        ("es", "Español"),  ("it", "Italiano"), ("pt", "Português"),   ("nl", "Nederlands"),
        ("tr", "Türkçe"),   ("ar", "العربية"),  ("ru", "Русский"),
    };

    /// <summary>
    /// Clears and refills all rows each time. The three rows with detail text (theme name, live
    /// sort title, language) therefore show current values after each rebuild. Store.T takes a key
    /// and an English fallback for each title.
    /// </summary>
    private void BuildRoot()
    {
        RootRows.Children.Clear();
        RootRows.Children.Add(Row("mdi-shield-lock-outline", Store.T("parent_control", "Parental Control"), null, () =>
            Open(Store.T("parent_control", "Parental Control"), ParentalPage())));
        RootRows.Children.Add(Row("mdi-eye-off-outline", Store.T("hide_live_category", "Hide Live Categories"), null, () =>
            Open(Store.T("hide_live_category", "Hide Live Categories"), HidePage(Section.Live))));
        RootRows.Children.Add(Row("mdi-eye-off-outline", Store.T("hide_vod_category", "Hide Movie Categories"), null, () =>
            Open(Store.T("hide_vod_category", "Hide Movie Categories"), HidePage(Section.Movies))));
        RootRows.Children.Add(Row("mdi-eye-off-outline", Store.T("hide_series_category", "Hide TV Show Categories"), null, () =>
            Open(Store.T("hide_series_category", "Hide TV Show Categories"), HidePage(Section.Series))));
        RootRows.Children.Add(Row("mdi-account-circle-outline", Store.T("user_account", "Account"), null, () =>
            Open(Store.T("user_account", "Account"), AccountPage())));
        RootRows.Children.Add(Row("mdi-brush-outline", Store.T("change_theme", "Change Theme"), Store.CurrentThemeName, () =>
            Open(Store.T("change_theme", "Change Theme"), ThemePage())));
        // The window closes before the refresh is awaited. The click handler returns at the first
        // await, so nothing in this window waits for RefreshAsync.
        RootRows.Children.Add(Row("mdi-refresh", Store.T("refresh_playlist", "Refresh Playlist"), null, async () =>
        {
            Close();
            await Store.RefreshAsync();
        }));
        RootRows.Children.Add(Row("mdi-swap-vertical", Store.T("live_sort", "Live Sort"), Store.LiveSortTitle, () =>
            Open(Store.T("live_sort", "Live Sort"), LiveSortPage())));
        RootRows.Children.Add(Row("mdi-playlist-play", Store.T("change_playlist", "Change Playlist"), null, () =>
        {
            // The playlist change is requested before the window closes.
            Store.ChangePlaylist();
            Close();
        }));
        RootRows.Children.Add(Row("mdi-web", Store.T("change_language", "Change Language"), Store.LanguageUpper, () =>
            Open(Store.T("change_language", "Change Language"), LanguagePage())));
        // The renderer is a static on VideoSurfaceHost, not a Store property, so the constructor's
        // change handler does not refresh this row. Its detail text updates when OnBack rebuilds
        // the list.
        RootRows.Children.Add(Row("mdi-monitor-screenshot", "Video Renderer", RendererLabel(NorviLia.Player.VideoSurfaceHost.ConfiguredRenderer), () =>
            Open("Video Renderer", RendererPage())));
    }

    /// One iOS grouped-list row: icon, title, optional grey detail, chevron; tap to drill in.
    private static Button Row(string icon, string title, string? detail, System.Action onTap)
    {
        // The four columns are a fixed 24 px icon, a title that takes the remaining width, the
        // optional detail, and the chevron. When detail is null, the third column stays empty at
        // zero width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("24,*,Auto,Auto"), ColumnSpacing = 14 };
        grid.Children.Add(new Icon { Value = icon, FontSize = 18, Foreground = Cards.Res("Amber"), VerticalAlignment = VerticalAlignment.Center });
        var t = new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(t, 1);
        grid.Children.Add(t);
        if (detail != null)
        {
            var d = new TextBlock { Text = detail };
            d.Classes.Add("dim");
            d.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(d, 2);
            grid.Children.Add(d);
        }
        var chev = new Icon { Value = "mdi-chevron-right", FontSize = 14, Foreground = Cards.Res("TextDim"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(chev, 3);
        grid.Children.Add(chev);
        // The "row" class on the Border and "plain" on the Button leave the visual styling to the
        // window's styles.
        var btn = new Button { Content = new Border { Classes = { "row" }, Child = grid } };
        btn.Classes.Add("plain");
        btn.HorizontalAlignment = HorizontalAlignment.Stretch;
        btn.Click += (_, _) => onTap();
        return btn;
    }

    /// <summary>
    /// Replaces any earlier page. Calling it again with a new page of the same kind is how option
    /// pages redraw in place.
    /// </summary>
    private void Open(string title, Control page)
    {
        PageTitle.Text = title;
        BackBtn.IsVisible = true;
        Root.IsVisible = false;
        Page.Content = page;
        Page.IsVisible = true;
    }

    private void OnBack(object? s, RoutedEventArgs e)
    {
        // Dropping the page content also ends the theme page's pending redraw, because the
        // constructor handler compares Page.Content with _themesLoading.
        Page.Content = null;
        Page.IsVisible = false;
        Root.IsVisible = true;
        BackBtn.IsVisible = false;
        PageTitle.Text = Store.T("settings", "Settings");
        // Rebuilt here so details changed on a subpage, such as the renderer, show up on return.
        BuildRoot();
    }

    private void OnDone(object? s, RoutedEventArgs e) => Close();

    // ---- pages ---------------------------------------------------------------

    private Control AccountPage()
    {
        var stack = new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(20) };
        // The MAC is drawn with the "mono" class.
        stack.Children.Add(Labeled("Device (MAC)", Store.Mac, mono: true));
        stack.Children.Add(Labeled("Status", Store.AccountStatusText));
        // The Expires row is left out when the date is null or empty.
        if (!string.IsNullOrEmpty(Store.ExpireDate))
            stack.Children.Add(Labeled("Expires", Store.ExpireDate!));
        stack.Children.Add(Labeled("Playlist", Store.Playlist?.Host ?? "—"));
        stack.Children.Add(Labeled("App version", typeof(SettingsWindow).Assembly.GetName().Version?.ToString(3) ?? "?"));
        return stack;
    }

    private static Border Labeled(string label, string value, bool mono = false)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var l = new TextBlock { Text = label };
        l.Classes.Add("dim");
        l.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(l);
        // The value is capped at 300 px and cut with an ellipsis, so a long host name cannot push
        // the label out of view.
        var v = new TextBlock { Text = value, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 300 };
        if (mono) v.Classes.Add("mono");
        Grid.SetColumn(v, 1);
        grid.Children.Add(v);
        return new Border { Classes = { "opt" }, Child = grid };
    }

    private Control ParentalPage()
    {
        var current = Secure();
        var pin = Secure();
        var confirm = Secure();
        var error = new TextBlock { Classes = { "caption" }, Foreground = Cards.Res("Danger"), IsVisible = false };
        var save = new Button { Classes = { "alleto" }, Content = new TextBlock { Text = "Save PIN", Foreground = Cards.Res("Ink"), FontWeight = FontWeight.SemiBold }, HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = false };
        // Save needs only the current and new fields to be non-empty. The confirm field is not
        // part of this check and is compared only on click.
        void Recheck() => save.IsEnabled = !string.IsNullOrEmpty(pin.Text) && !string.IsNullOrEmpty(current.Text);
        current.TextChanged += (_, _) => Recheck();
        pin.TextChanged += (_, _) => Recheck();
        save.Click += (_, _) =>
        {
            // The checks run in order: current PIN, then length, then match. The first failure
            // sets the message and stops. A message stays visible until a later failed click
            // replaces it.
            if (current.Text != Store.ParentalPin) { error.Text = "Current PIN is wrong."; error.IsVisible = true; return; }
            // Length counts characters, so "12ab" passes this check.
            if ((pin.Text ?? "").Length < 4) { error.Text = "PIN must be at least 4 digits."; error.IsVisible = true; return; }
            if (pin.Text != confirm.Text) { error.Text = "PINs don't match."; error.IsVisible = true; return; }
            // On success the new PIN is stored and the window returns to the root list, as if Back
            // were pressed.
            Store.ParentalPin = pin.Text!;
            OnBack(null, new RoutedEventArgs());
        };
        var stack = new StackPanel { Spacing = 16, Margin = new Avalonia.Thickness(24) };
        stack.Children.Add(new TextBlock { Text = "Change your parental PIN. It locks adult Live TV categories. Default PIN: 123456", Classes = { "dim" }, TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(Field("Current PIN", current));
        stack.Children.Add(Field("New PIN", pin));
        stack.Children.Add(Field("Confirm new PIN", confirm));
        stack.Children.Add(error);
        stack.Children.Add(save);
        return stack;
    }

    /// <summary>
    /// Each PIN field masks its input with '•' and has a fixed width of 220 px.
    /// </summary>
    private static TextBox Secure()
    {
        return new TextBox { Classes = { "alleto", "panel" }, PasswordChar = '•', Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
    }
    private static StackPanel Field(string label, Control input)
    {
        var sp = new StackPanel { Spacing = 3 };
        var l = new TextBlock { Text = label };
        l.Classes.Add("caption"); l.Classes.Add("dim");
        sp.Children.Add(l); sp.Children.Add(input);
        return sp;
    }

    private Control LiveSortPage()
    {
        var stack = new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(20) };
        // The array position is the value stored in LiveSortIndex: 0 for Default, 1 for A-Z, 2 for
        // Z-A.
        var opts = new[] { "Default", "A-Z", "Z-A" };
        for (int i = 0; i < opts.Length; i++)
        {
            // Copying i gives each closure its own index. Without the copy, every row would
            // capture the loop variable and store 3 after the loop ends.
            int idx = i;
            stack.Children.Add(OptionRow(opts[i], Store.LiveSortIndex == i, () =>
            {
                Store.LiveSortIndex = idx;
                // Building a new page moves the checkmark. The root row's detail follows only if
                // Store raises the LiveSortIndex change that the constructor handler watches.
                Open("Live Sort", LiveSortPage());
            }));
        }
        return stack;
    }

    /// A checkmark option row; tap selects and re-renders the page.
    private static Button OptionRow(string name, bool selected, System.Action onTap)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var t = new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(t);
        if (selected)
        {
            var check = new Icon { Value = "mdi-check", FontSize = 16, Foreground = Cards.Res("Amber"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(check, 1);
            grid.Children.Add(check);
        }
        var btn = new Button { Content = new Border { Classes = { "opt" }, Child = grid } };
        btn.Classes.Add("plain");
        btn.HorizontalAlignment = HorizontalAlignment.Stretch;
        btn.Click += (_, _) => onTap();
        return btn;
    }

    /// <summary>
    /// Any value other than Native or OpenGl is labelled "Software".
    /// </summary>
    private static string RendererLabel(NorviLia.Player.VideoRenderer r) => r switch
    {
        NorviLia.Player.VideoRenderer.Native => "Native (VLC)",
        NorviLia.Player.VideoRenderer.OpenGl => "OpenGL",
        _ => "Software",
    };

    private Control RendererPage()
    {
        var stack = new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(20) };
        stack.Children.Add(new TextBlock
        {
            Text = "OpenGL is the default. Native lets VLC draw straight to the screen (smoothest, experimental — if it fails ALLETO switches back to OpenGL and writes crash.log). Software is the safe fallback. Takes effect after restarting ALLETO.",
            Classes = { "dim" }, TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 0, 8)
        });
        foreach (var r in new[] { NorviLia.Player.VideoRenderer.Native, NorviLia.Player.VideoRenderer.OpenGl, NorviLia.Player.VideoRenderer.Software })
        {
            stack.Children.Add(OptionRow(RendererLabel(r), NorviLia.Player.VideoSurfaceHost.ConfiguredRenderer == r, () =>
            {
                // Writes the static setting right away. The page's own text says the renderer
                // takes effect only after a restart.
                NorviLia.Player.VideoSurfaceHost.ConfiguredRenderer = r;
                Open("Video Renderer", RendererPage());
            }));
        }
        return stack;
    }

    private Control LanguagePage()
    {
        var stack = new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(20) };
        // The foreach variables are fresh in each iteration, so each closure keeps its own code
        // without an extra copy.
        foreach (var (code, name) in Langs)
        {
            stack.Children.Add(OptionRow(name, Store.LanguageCode == code, () =>
            {
                Store.LanguageCode = code;
                Open("Language", LanguagePage());
            }));
        }
        // Wrapped in a scroll viewer so all eleven languages stay reachable in a short window.
        return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
    }

    /// Every category of the section with an on/off toggle (on = visible), plus Show All / Hide All.
    private Control HidePage(Section section)
    {
        // The page is returned at once with a centred spinner. LoadHide fills it later, so opening
        // the page does not wait for the categories.
        var host = new Panel();
        var spinner = new ProgressBar { Classes = { "spinner" }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        host.Children.Add(spinner);
        // The task is discarded, so a failure in LoadHide is not observed here. If the user leaves
        // first, the load still finishes into the detached panel.
        _ = LoadHide(section, host, spinner);
        return host;
    }

    private async Task LoadHide(Section section, Panel host, Control spinner)
    {
        // The hidden set is read before the await and then shared by every toggle below. Each
        // toggle changes this one set and saves it whole.
        var hidden = Store.HiddenCategoryIds(section);
        var cats = await Store.AllCategoriesAsync(section);
        // The spinner is removed on both the empty path and the filled path.
        host.Children.Remove(spinner);
        if (cats.Count == 0)
        {
            host.Children.Add(new TextBlock { Text = "No categories.", Classes = { "dim" }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            return;
        }
        var stack = new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(20) };
        var bulk = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Avalonia.Thickness(0, 0, 0, 6) };
        var toggles = new List<(Category cat, ToggleSwitch ts)>();
        Button Small(string text, System.Action action)
        {
            var b = new Button { Classes = { "alleto", "outline" }, Padding = new Avalonia.Thickness(12, 6), Content = new TextBlock { Text = text, FontSize = 12, Foreground = Cards.Res("Amber") } };
            b.Click += (_, _) => action();
            return b;
        }
        // Setting IsChecked raises IsCheckedChanged only on toggles whose state changes. With 10
        // categories, 3 of them hidden, Show All makes 3 SetHidden calls, and the last call saves
        // an empty set.
        bulk.Children.Add(Small("Show All", () => { foreach (var (_, ts) in toggles) ts.IsChecked = true; }));
        bulk.Children.Add(Small("Hide All", () => { foreach (var (_, ts) in toggles) ts.IsChecked = false; }));
        stack.Children.Add(bulk);
        foreach (var c in cats)
        {
            // The starting state is set before the handler is attached, so building the list does
            // not save anything.
            var ts = new ToggleSwitch { IsChecked = !hidden.Contains(c.Id) };
            ts.Classes.Add("alleto");
            // The null contents hide the switch's on/off labels, leaving only the track.
            ts.OnContent = null; ts.OffContent = null;
            ts.HorizontalAlignment = HorizontalAlignment.Right;
            ts.IsCheckedChanged += (_, _) =>
            {
                // Adding an id that is already present, or removing one that is absent, follows
                // the semantics of the set type returned by HiddenCategoryIds.
                if (ts.IsChecked == true) hidden.Remove(c.Id); else hidden.Add(c.Id);
                Store.SetHidden(hidden, section);
            };
            toggles.Add((c, ts));
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var name = new TextBlock { Text = c.Name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            grid.Children.Add(name);
            Grid.SetColumn(ts, 1);
            grid.Children.Add(ts);
            stack.Children.Add(new Border { Classes = { "opt" }, Padding = new Avalonia.Thickness(14, 4), Child = grid });
        }
        host.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
    }

    private Control ThemePage()
    {
        // Shows a loading view while the theme list is still empty. The Themes change handler in
        // the constructor draws the page again when the list arrives.
        if (Store.Themes.Count == 0)
        {
            var loading = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            loading.Children.Add(new ProgressBar { Classes = { "spinner" } });
            loading.Children.Add(new TextBlock { Text = "Loading themes…", Classes = { "dim" } });
            // The assignment stores the loading view and returns it in one step. The constructor
            // handler later compares Page.Content with this stored view.
            return _themesLoading = loading;
        }
        // ItemWidth 232 equals the card's 216 px width plus its 16 px right margin, so the cards
        // line up in even columns.
        var wrap = new WrapPanel { Margin = new Avalonia.Thickness(20), ItemWidth = 232 };
        for (int i = 0; i < Store.Themes.Count; i++)
        {
            // Copied for the click closure, for the same reason as in LiveSortPage.
            int idx = i;
            var t = Store.Themes[i];
            bool on = Store.ThemeIndex == i;
            Control face;
            // A theme with no Url gets a drawn wordmark on the Ink background instead of an image.
            if (string.IsNullOrEmpty(t.Url))
            {
                var wordmarkFace = new Panel { Background = Cards.Res("Ink") };
                wordmarkFace.Children.Add(new AlletoWordmark { Size = 23, VerticalAlignment = VerticalAlignment.Center });
                face = wordmarkFace;
            }
            else
            {
                var img = new Image { Stretch = Stretch.UniformToFill };
                // The image loads in the background through AsyncImageLoader. The Panel background
                // shows until it arrives.
                AsyncImageLoader.ImageLoader.SetSource(img, t.Url);
                var imageFace = new Panel { Background = Cards.Res("Panel") };
                imageFace.Children.Add(img);
                face = imageFace;
            }
            var cardBorder = new Border { Classes = { "themecard" }, Height = 110, Child = face };
            // The "on" class and the badge below mark only the theme whose index equals
            // Store.ThemeIndex.
            if (on) cardBorder.Classes.Add("on");
            var panel = new Panel();
            panel.Children.Add(cardBorder);
            if (on)
            {
                var badge = new Border
                {
                    Background = Cards.Res("Black55"), CornerRadius = new Avalonia.CornerRadius(14),
                    Padding = new Avalonia.Thickness(6), Margin = new Avalonia.Thickness(6),
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Child = new Icon { Value = "mdi-check-circle", FontSize = 16, Foreground = Cards.Res("Amber") }
                };
                panel.Children.Add(badge);
            }
            var stack = new StackPanel { Spacing = 8, Width = 216, Margin = new Avalonia.Thickness(0, 0, 16, 16) };
            stack.Children.Add(panel);
            stack.Children.Add(new TextBlock { Text = t.Name, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis });
            var btn = new Button { Content = stack };
            btn.Classes.Add("plain");
            btn.Click += (_, _) =>
            {
                // Setting ThemeIndex also makes the constructor handler rebuild the root list, if
                // Store raises the change, so the root row's theme name updates.
                Store.ThemeIndex = idx;
                Open("Change Theme", ThemePage()); // re-render checkmark in place
            };
            wrap.Children.Add(btn);
        }
        return new ScrollViewer { Content = wrap, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
    }
}
