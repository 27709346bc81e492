/*
 * Mirrors AppStore state into a browse screen for live channels and for movie and TV-show grids,
 * with channel details and an embedded live player. The constructor wires store events and control
 * events. OnStoreChanged sends each changed property name to the Refresh or Sync method that
 * redraws the affected part, and RefreshAll runs all of them whenever the view is attached to the
 * visual tree. The _syncing flag marks selection changes made by the code itself so that
 * OnCategorySelected writes only user picks back to the store. In fullscreen live mode the side
 * panes collapse, and a channel info panel over the video is hidden by a ten-second timer, which
 * also hides the cursor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorviLia.Model;
using NorviLia.Player;
using NorviLia.Services;
using Projektanker.Icons.Avalonia;

namespace NorviLia.Views;

/// <summary>
/// Live TV / Movies / TV Shows section: categories, content list and detail
/// (details for VOD items, the embedded player for live channels).
/// </summary>
public partial class SectionView : UserControl
{
    private AppStore Store => App.Store;
    /// <summary>
    /// Set to true while this code changes CategoryList's ItemsSource or SelectedIndex, so
    /// OnCategorySelected ignores those SelectionChanged events.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Holds the store's category list by reference, with indices matching the CategoryList rows;
    /// RefreshCategories compares references to decide whether the rows must be rebuilt.
    /// </summary>
    private List<Category> _cats = new();
    private List<MediaItem> _channels = new();

    // Movies / TV-show grid state: the full list being browsed (category or all)
    // and how many tiles are rendered so far (paged for performance).
    private List<MediaItem> _gridSource = new();
    private int _gridShown;
    private const int GridPage = 60;
    private readonly MenuFlyout _sortMenu;

    /// <summary>
    /// True while the live video fills the window; the pointer handlers and OnStoreChanged check it
    /// before showing channel info.
    /// </summary>
    private bool _liveFull;
    /// <summary>
    /// Calls HideChannelInfo ten seconds after ShowChannelInfo last restarted it, so each pointer
    /// move over fullscreen video pushes the hiding back.
    /// </summary>
    private readonly DispatcherTimer _ciHide;
    private readonly DispatcherTimer _statsTimer;
    private PlayerController? _live;
    private Uri? _liveUrl;
    private PlayerOverlay? _liveOverlay;

    public SectionView()
    {
        InitializeComponent();
        Store.PropertyChanged += OnStoreChanged;
        // A favourites change passes force: true, unlike the Items path in OnStoreChanged, which
        // passes false.
        Store.FavoritesChanged += () =>
        {
            RefreshChannels(force: true);
            RefreshGrid(force: true);
            RefreshLiveButtons();
        };
        CategoryList.SelectionChanged += OnCategorySelected;
        ChannelList.SelectionChanged += OnChannelSelected;
        // Both search boxes write the same Store.SearchText; OnStoreChanged copies the value back
        // only into a box whose text differs, which stops the update from echoing.
        ChannelSearch.TextChanged += t => Store.SearchText = t;
        GridSearch.TextChanged += t => Store.SearchText = t;

        _sortMenu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        SortBtn.Flyout = _sortMenu;
        // One menu item per VodSort value; a foreach variable is fresh in each iteration, so each
        // Click lambda keeps its own sort.
        foreach (var sort in Enum.GetValues<VodSort>())
        {
            var item = new MenuItem { Header = sort.Title() };
            item.Click += (_, _) => Store.VodSort = sort;
            _sortMenu.Items.Add(item);
        }

        _ciHide = new DispatcherTimer(TimeSpan.FromSeconds(10), DispatcherPriority.Background,
            (_, _) => HideChannelInfo());
        // Every second the stats box is shown only when ShowStats is on and a live player exists;
        // otherwise the tick returns before sampling.
        _statsTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) =>
        {
            StatsBox.IsVisible = Store.ShowStats && _live != null;
            if (!StatsBox.IsVisible) return;
            LiveVideo.SampleStats();
            StatsText.Text = LiveVideo.Stats + "  hw=" + _live!.Player.EnableHardwareDecoding;
        });

        // Video overlays sit on top of the native surface (which always draws above
        // every Avalonia control): stats/channel info become children of
        // LiveVideo.Overlay.
        VideoHost.Children.Remove(StatsBox);
        VideoHost.Children.Remove(ChannelInfo);
        LiveVideo.Overlay.Children.Add(ChannelInfo);
        LiveVideo.Overlay.Children.Add(StatsBox);
        // Both the overlay and the host listen: with Native the overlay sits in a window of its
        // own and VLC's window swallows pointer events that would otherwise reach VideoHost.
        // Elsewhere the overlay sits inside VideoHost, and OnVideoDoubleTap marks the tap handled.
        LiveVideo.Overlay.PointerMoved += (_, _) => { if (_liveFull) ShowChannelInfo(); };
        LiveVideo.Overlay.DoubleTapped += OnVideoDoubleTap;
        // A DispatcherTimer built with a callback starts at once, so the hide timer is stopped
        // here until ShowChannelInfo starts it.
        _ciHide.Stop();
        VideoHost.PointerMoved += (_, _) => { if (_liveFull) ShowChannelInfo(); };

        // Reattaching redraws everything from the store, picking up changes made while the view
        // was detached.
        AttachedToVisualTree += (_, _) => RefreshAll();
        DetachedFromVisualTree += (_, _) => StopLive();
    }

    private void OnStoreChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AppStore.Section):
            case nameof(AppStore.DetailItem):
                RefreshLayout();
                break;
            case nameof(AppStore.Categories):
            case nameof(AppStore.LoadingCategories):
                RefreshCategories();
                break;
            case nameof(AppStore.SelectedCategory):
                SyncCategorySelection();
                break;
            case nameof(AppStore.Items):
            case nameof(AppStore.FilteredItems):
            case nameof(AppStore.LoadingItems):
                RefreshChannels(force: false);
                RefreshGrid(force: false);
                break;
            case nameof(AppStore.VodSort):
                SortLabel.Text = Store.VodSortTitle;
                break;
            case nameof(AppStore.NowPlaying):
            case nameof(AppStore.IsCatchupPlayback):
            case nameof(AppStore.NowPlayingUrl):
            case nameof(AppStore.NowPlayingTitle):
                RefreshLivePlayer();
                RefreshLiveButtons();
                SyncChannelSelection();
                // In fullscreen, a channel change shows the info panel again for the new channel
                // and restarts the hide countdown.
                if (_liveFull) ShowChannelInfo();
                break;
            case nameof(AppStore.EpgNowNext):
                RefreshEpg();
                if (_liveFull) ShowChannelInfo();
                break;
            case nameof(AppStore.CatchupPrograms):
            case nameof(AppStore.CatchupOpen):
            case nameof(AppStore.CatchupDays):
            case nameof(AppStore.LoadingCatchup):
            case nameof(AppStore.SelectedCatchupDay):
                RefreshCatchup();
                break;
            case nameof(AppStore.SearchText):
                if (ChannelSearch.Text != Store.SearchText) ChannelSearch.Text = Store.SearchText;
                if (GridSearch.Text != Store.SearchText) GridSearch.Text = Store.SearchText;
                break;
        }
    }

    private void RefreshAll()
    {
        RefreshLayout();
        RefreshCategories();
        SyncCategorySelection();
        RefreshChannels(force: true);
        RefreshGrid(force: true);
        RefreshLivePlayer();
        RefreshLiveButtons();
        RefreshEpg();
        RefreshCatchup();
        SortLabel.Text = Store.VodSortTitle;
    }

    private void RefreshLayout()
    {
        bool live = Store.Section == Section.Live;
        SectionTitle.Text = Store.Section switch
        {
            Section.Live => Store.T("live_tv", "Live TV"),
            Section.Movies => Store.T("movies", "Movies"),
            _ => Store.T("tv_shows", "TV Shows"),
        };
        LiveMiddle.IsVisible = live;
        LiveDivider.IsVisible = live;
        LivePane.IsVisible = live;
        GridPane.IsVisible = !live;
        GridSearch.Prompt = Store.Section == Section.Movies ? "Search movies" : "Search TV shows";
        bool detail = Store.DetailItem != null;
        Browse.IsVisible = !detail;
        Detail.IsVisible = detail;
        // Leaving the Live section stops playback. Fullscreen is then recomputed: a fullscreen
        // window with DetailItem set still yields false.
        if (!live) StopLive();
        SetLiveFull(TopLevel.GetTopLevel(this) is Window w && w.WindowState == WindowState.FullScreen
                    && live && !detail);
    }

    // ------------------------------------------------------------------
    // Live: fullscreen player
    // ------------------------------------------------------------------

    public void OnWindowFullscreenChanged(bool full) =>
        SetLiveFull(full && Store.Section == Section.Live && Store.DetailItem == null);

    private void SetLiveFull(bool full)
    {
        // The early return makes repeated calls with the same value do nothing, so callers can
        // pass the computed state freely.
        if (_liveFull == full) return;
        _liveFull = full;
        CategoryPane.IsVisible = !full;
        CategoryDivider.IsVisible = !full;
        // The channel list and its divider come back only in the Live section.
        LiveMiddle.IsVisible = !full && Store.Section == Section.Live;
        LiveDivider.IsVisible = !full && Store.Section == Section.Live;
        // Collapses the first two Browse columns, the category pane and its divider, to zero
        // width; leaving fullscreen restores 220 and 1.
        Browse.ColumnDefinitions[0].Width = full ? new GridLength(0) : new GridLength(220);
        Browse.ColumnDefinitions[1].Width = full ? new GridLength(0) : new GridLength(1);
        LiveBottom.IsVisible = !full;
        if (full) ShowChannelInfo(); else HideChannelInfo();
    }

    /// <summary>Channel info and the visible cursor are only shown over the
    /// fullscreen video while a live channel is playing.</summary>
    private void ShowChannelInfo()
    {
        // Acts only in fullscreen with a live channel playing; otherwise it returns without
        // changing visibility, cursor or timer.
        if (!_liveFull || Store.NowPlaying is not { Kind: MediaKind.Live } ch) return;
        UpdateChannelInfo(ch);
        ChannelInfo.IsVisible = true;
        VideoHost.Cursor = Cursor.Default;
        LiveVideo.Overlay.Cursor = Cursor.Default;
        // Stopping before starting resets the countdown to a full ten seconds.
        _ciHide.Stop();
        _ciHide.Start();
    }

    private void HideChannelInfo()
    {
        _ciHide.Stop();
        ChannelInfo.IsVisible = false;
        // The cursor is hidden only in fullscreen; outside it, hiding the panel leaves the cursor
        // unchanged.
        if (_liveFull)
        {
            VideoHost.Cursor = new Cursor(StandardCursorType.None);
            LiveVideo.Overlay.Cursor = new Cursor(StandardCursorType.None);
        }
    }

    private void UpdateChannelInfo(MediaItem ch)
    {
        CiLogoHost.Children.Clear();
        CiLogoHost.Children.Add(Cards.Artwork(ch.Icon, 64, 64, 10, "mdi-television", fit: true));
        // A Num of 0 or less shows the name alone.
        CiName.Text = ch.Num > 0 ? $"{ch.Num}  {ch.Name}" : ch.Name;
        CiDate.Text = DateTime.Now.ToString("ddd dd.MM.yyyy  HH:mm");
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var epgs = Store.EpgNowNext;
        // The current programme is the entry whose [StartTs, StopTs) range holds now, falling back
        // to the first entry. With now=1000 and entries 900–1100 and 1100–1300, the first is
        // current.
        var cur = epgs.FirstOrDefault(p => p.StartTs <= now && now < p.StopTs) ?? epgs.FirstOrDefault();
        // Next is whatever follows cur in list order, which is null when cur is last or the list
        // is empty.
        var next = cur == null ? null : epgs.SkipWhile(p => p != cur).Skip(1).FirstOrDefault();
        CiNowTime.Text = cur?.TimeRange ?? "";
        CiNow.Text = cur?.Title ?? "No programme info";
        CiProgress.IsVisible = cur != null && cur.StopTs > cur.StartTs;
        // With start 900, stop 1100 and now 1000, the bar shows 0.5. The clamp pins a fallback
        // entry outside its range to 0 or 1, and a zero or negative length gives 0 with the bar
        // hidden.
        CiProgress.Value = cur == null || cur.StopTs <= cur.StartTs
            ? 0 : Math.Clamp((now - cur.StartTs) / (double)(cur.StopTs - cur.StartTs), 0, 1);
        CiNextTime.Text = next?.TimeRange ?? "";
        CiNext.Text = next == null ? "" : "Next: " + next.Title;
    }

    // ------------------------------------------------------------------
    // Categories
    // ------------------------------------------------------------------

    private void RefreshCategories()
    {
        // The spinner tracks the loading flag on every call, while the rows are rebuilt only when
        // the store holds a different list object.
        CategorySpinner.IsVisible = Store.LoadingCategories;
        if (ReferenceEquals(_cats, Store.Categories)) return;
        _cats = Store.Categories;
        _syncing = true;
        // Replacing ItemsSource can raise SelectionChanged, so it is done under _syncing and the
        // selection is reapplied afterwards.
        CategoryList.ItemsSource = _cats.Select(CategoryRow).ToList();
        _syncing = false;
        SyncCategorySelection();
    }

    /// <summary>
    /// The Favorites and Recent pseudo-categories get an amber icon before the name; Tag carries
    /// the Category itself.
    /// </summary>
    private static Control CategoryRow(Category c)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (c.Id == PseudoCategory.Favorites.Id)
            row.Children.Add(new Icon
            {
                Value = "mdi-star", FontSize = 12, Classes = { "amber" },
                VerticalAlignment = VerticalAlignment.Center,
            });
        else if (c.Id == PseudoCategory.Recent.Id)
            row.Children.Add(new Icon
            {
                Value = "mdi-clock-outline", FontSize = 12, Classes = { "amber" },
                VerticalAlignment = VerticalAlignment.Center,
            });
        row.Children.Add(new TextBlock { Text = c.Name, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center });
        // Wrapped in a Border so PointerPressed fires anywhere on the row.
        return new Border { Child = row, Tag = c, Background = Brushes.Transparent };
    }

    private void SyncCategorySelection()
    {
        // Matches by Id rather than reference so the selection survives a rebuilt list; -1 clears
        // the selection when there is no category or no match.
        int idx = Store.SelectedCategory == null
            ? -1 : _cats.FindIndex(c => c.Id == Store.SelectedCategory!.Id);
        if (CategoryList.SelectedIndex == idx) return;
        _syncing = true;
        CategoryList.SelectedIndex = idx;
        _syncing = false;
        if (idx >= 0) CategoryList.ScrollIntoView(idx);
    }

    private void OnCategorySelected(object? sender, SelectionChangedEventArgs e)
    {
        // Skips changes made by the code, indices outside _cats, and picks of the category that is
        // already selected.
        if (_syncing) return;
        int idx = CategoryList.SelectedIndex;
        if (idx < 0 || idx >= _cats.Count) return;
        var cat = _cats[idx];
        if (Store.SelectedCategory?.Id == cat.Id) return;
        // Resets the list to the store's current category first; the list moves to cat only when
        // the store's SelectedCategory change reaches SyncCategorySelection through
        // OnStoreChanged.
        SyncCategorySelection();
        Store.SelectCategory(cat);
    }
}
