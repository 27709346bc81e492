/*
 * Holds the whole UI state of a playlist-based media client as observable properties, and moves it
 * forward through async methods that call AlletoApi and save choices through Prefs. StartAsync
 * reads the device status, any saved playlist, the language words and the themes. EnterBrowseAsync
 * or ConnectAsync then switches to Home and fills the latest-added grids. OpenSectionAsync loads
 * categories and selects one, and that selection's setter starts LoadItemsAsync, which filters a
 * per-section pool cached in memory. Detail, playback and catch-up methods set the NowPlaying
 * properties the player binds to. ConnectAsync, Disconnect and RefreshAsync reset the shared
 * pools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using NorviLia.Model;

namespace NorviLia.Services;

/// <summary>
/// Every property setter goes through SetProperty, which raises PropertyChanged only when the value
/// differs. Some setters add OnPropertyChanged calls because computed properties such as
/// FilteredItems, SeasonEpisodes, CatchupDayPrograms and ExpiryText have no backing field of their
/// own to notify from.
/// </summary>
public sealed class AppStore : ObservableObject
{
    // ── state ─────────────────────────────────────────────────────────────
    private Phase _phase;
    /// <summary>
    /// Selects the screen: Check, Home and Section are the phases this class moves between.
    /// </summary>
    public Phase Phase { get => _phase; set => SetProperty(ref _phase, value); }

    private Playlist? _playlist;
    public Playlist? Playlist { get => _playlist; set => SetProperty(ref _playlist, value); }
    private bool _connecting;
    public bool Connecting { get => _connecting; set => SetProperty(ref _connecting, value); }
    private string? _connectError;
    public string? ConnectError { get => _connectError; set => SetProperty(ref _connectError, value); }

    // server-side device status
    private bool _registered;
    public bool Registered { get => _registered; set => SetProperty(ref _registered, value); }
    /// <summary>
    /// Starts at 1, which CheckStatusText and AccountStatusText treat as neither trial (0) nor
    /// lifetime (2) until a status call replaces it.
    /// </summary>
    public int IsTrial { get => _isTrial; set => SetProperty(ref _isTrial, value); }
    private int _isTrial = 1;
    public string ExpireDate { get => _expireDate; set => SetProperty(ref _expireDate, value); }
    private string _expireDate = "";
    private bool _statusLoaded;
    /// <summary>
    /// Set only after StartAsync has applied the status, so CheckStatusText can hold back its "no
    /// playlist" message until the server has actually answered.
    /// </summary>
    public bool StatusLoaded { get => _statusLoaded; set => SetProperty(ref _statusLoaded, value); }
    // entered CheckView from Change Playlist → Back returns to the library
    private bool _checkCanGoBack;
    /// <summary>
    /// ChangePlaylist sets this true only when a playlist already exists; EnterBrowseAsync,
    /// ConnectAsync and Disconnect clear it.
    /// </summary>
    public bool CheckCanGoBack { get => _checkCanGoBack; set => SetProperty(ref _checkCanGoBack, value); }

    private Section _section;
    public Section Section { get => _section; set => SetProperty(ref _section, value); }
    private List<Category> _categories = new();
    public List<Category> Categories { get => _categories; set => SetProperty(ref _categories, value); }
    private Category? _selectedCategory;
    public Category? SelectedCategory
    {
        get => _selectedCategory;
        // A changed category starts LoadItemsAsync without awaiting it; assigning the category
        // already selected raises nothing and loads nothing, which is why LoadCategoriesAsync
        // calls the loader itself in that case.
        set { if (SetProperty(ref _selectedCategory, value)) _ = LoadItemsAsync(); }
    }

    private List<MediaItem> _items = new();
    /// <summary>
    /// FilteredItems is derived from Items, so replacing the list must also refresh it.
    /// </summary>
    public List<MediaItem> Items { get => _items; set { if (SetProperty(ref _items, value)) OnPropertyChanged(nameof(FilteredItems)); } }
    private bool _loadingItems;
    public bool LoadingItems { get => _loadingItems; set => SetProperty(ref _loadingItems, value); }
    private bool _loadingCategories;
    public bool LoadingCategories { get => _loadingCategories; set => SetProperty(ref _loadingCategories, value); }
    private string _searchText = "";
    /// <summary>
    /// A null search is stored as "", so FilteredItems can always call Trim on it.
    /// </summary>
    public string SearchText { get => _searchText; set { if (SetProperty(ref _searchText, value ?? "")) OnPropertyChanged(nameof(FilteredItems)); } }

    // full section pools, cached for the session
    private List<MediaItem> _allLive = new();
    private List<MediaItem> _allVods = new();
    private List<MediaItem> _allSeries = new();

    private VodSort _vodSort;
    public VodSort VodSort
    {
        get => _vodSort;
        // Re-sorting assigns a new list to Items, whose setter in turn refreshes FilteredItems.
        set { if (SetProperty(ref _vodSort, value)) { Items = SortVod(Items); OnPropertyChanged(nameof(VodSortTitle)); } }
    }
    public string VodSortTitle => VodSort.Title();

    public List<MediaItem> FilteredItems
    {
        get
        {
            var q = SearchText.Trim();
            // An empty or blank query returns Items itself. Otherwise the list is rebuilt on every
            // read: "  star " is trimmed to "star" and matches "Star Wars" ignoring case.
            return q.Length == 0 ? Items : Items.Where(i => i.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        }
    }

    private MediaItem? _detailItem;
    public MediaItem? DetailItem { get => _detailItem; set => SetProperty(ref _detailItem, value); }
    private VodInfo? _vodInfo;
    public VodInfo? VodInfo { get => _vodInfo; set => SetProperty(ref _vodInfo, value); }
    private bool _loadingDetail;
    public bool LoadingDetail { get => _loadingDetail; set => SetProperty(ref _loadingDetail, value); }
    private List<Season> _seasons = new();
    public List<Season> Seasons { get => _seasons; set => SetProperty(ref _seasons, value); }
    private List<Episode> _episodes = new();
    public List<Episode> Episodes { get => _episodes; set { if (SetProperty(ref _episodes, value)) OnPropertyChanged(nameof(SeasonEpisodes)); } }
    private Season? _selectedSeason;
    public Season? SelectedSeason { get => _selectedSeason; set { if (SetProperty(ref _selectedSeason, value)) OnPropertyChanged(nameof(SeasonEpisodes)); } }
    /// <summary>
    /// Episodes are matched to the season by comparing each episode's SeasonNum with the selected
    /// season's Id; with no season selected the result is an empty list.
    /// </summary>
    public List<Episode> SeasonEpisodes => SelectedSeason is null ? new() : Episodes.Where(e => e.SeasonNum == SelectedSeason.Id).ToList();

    private MediaItem? _nowPlaying;
    public MediaItem? NowPlaying { get => _nowPlaying; set => SetProperty(ref _nowPlaying, value); }
    private Uri? _nowPlayingUrl;
    public Uri? NowPlayingUrl { get => _nowPlayingUrl; set => SetProperty(ref _nowPlayingUrl, value); }
    private string _nowPlayingTitle = "";
    public string NowPlayingTitle { get => _nowPlayingTitle; set => SetProperty(ref _nowPlayingTitle, value); }
    private Episode? _nowPlayingEpisode;
    public Episode? NowPlayingEpisode { get => _nowPlayingEpisode; set => SetProperty(ref _nowPlayingEpisode, value); }
    // Set while replaying an aired program through the timeshift endpoint.
    private double _catchupDurationSec;
    public double CatchupDurationSec { get => _catchupDurationSec; set => SetProperty(ref _catchupDurationSec, value); }
    /// <summary>
    /// Assigned only by PlayCatchup and cleared by ClearCatchup. Its private setter raises no
    /// change event, so both methods raise IsCatchupPlayback by hand.
    /// </summary>
    public System.Func<int, Uri?>? CatchupUrlBuilder { get; private set; }  // given offset minutes → url
    public bool IsCatchupPlayback => CatchupUrlBuilder != null;

    private List<EpgProgram> _epgNowNext = new();
    public List<EpgProgram> EpgNowNext { get => _epgNowNext; set => SetProperty(ref _epgNowNext, value); }

    // Catch-up window (panel drawer)
    private bool _catchupOpen;
    public bool CatchupOpen { get => _catchupOpen; set => SetProperty(ref _catchupOpen, value); }
    private List<EpgProgram> _catchupPrograms = new();
    public List<EpgProgram> CatchupPrograms { get => _catchupPrograms; set { if (SetProperty(ref _catchupPrograms, value)) OnPropertyChanged(nameof(CatchupDayPrograms)); } }
    private List<string> _catchupDays = new();
    public List<string> CatchupDays { get => _catchupDays; set => SetProperty(ref _catchupDays, value); }
    private string? _selectedCatchupDay;
    public string? SelectedCatchupDay { get => _selectedCatchupDay; set { if (SetProperty(ref _selectedCatchupDay, value)) OnPropertyChanged(nameof(CatchupDayPrograms)); } }
    private bool _loadingCatchup;
    public bool LoadingCatchup { get => _loadingCatchup; set => SetProperty(ref _loadingCatchup, value); }
    /// <summary>
    /// Programmes are grouped by exact equality of their Day string with the chosen day.
    /// </summary>
    public List<EpgProgram> CatchupDayPrograms => SelectedCatchupDay is null ? new() : CatchupPrograms.Where(p => p.Day == SelectedCatchupDay).ToList();

    private List<MediaItem> _latestMovies = new();
    public List<MediaItem> LatestMovies { get => _latestMovies; set => SetProperty(ref _latestMovies, value); }
    private List<MediaItem> _latestSeries = new();
    public List<MediaItem> LatestSeries { get => _latestSeries; set => SetProperty(ref _latestSeries, value); }
    private bool _loadingHome;
    public bool LoadingHome { get => _loadingHome; set => SetProperty(ref _loadingHome, value); }

    private bool _resolving;
    public bool Resolving { get => _resolving; set => SetProperty(ref _resolving, value); }
    private bool _showStats;
    public bool ShowStats { get => _showStats; set => SetProperty(ref _showStats, value); }
    // Set by a parental-control action; ContentView renders the PIN overlay and runs it on entry.
    private Action? _pinChallenge;
    /// <summary>
    /// SelectCategory stores a deferred selection here instead of applying it; running the action
    /// is what finally sets SelectedCategory.
    /// </summary>
    public Action? PinChallenge { get => _pinChallenge; set => SetProperty(ref _pinChallenge, value); }
    // Never persisted.
    private List<Theme> _themes = new();
    public List<Theme> Themes
    {
        get => _themes;
        set { if (SetProperty(ref _themes, value)) { OnPropertyChanged(nameof(CurrentThemeUrl)); OnPropertyChanged(nameof(CurrentThemeName)); } }
    }
    // -1 = Crimson Noir; 0… = a server theme's own colours AND background image
    private int _themeIndex = Prefs.GetInt("alleto.theme", 0);
    public int ThemeIndex
    {
        get => _themeIndex;
        set
        {
            if (SetProperty(ref _themeIndex, value))
            {
                Prefs.Set("alleto.theme", value);
                OnPropertyChanged(nameof(CurrentThemeUrl));
                OnPropertyChanged(nameof(CurrentThemeName));
            }
        }
    }
    /// <summary>
    /// Null when the index is negative, when it is past the list (as before themes load), or when
    /// the theme has no URL.
    /// </summary>
    public string? CurrentThemeUrl =>
        ThemeIndex < 0 || ThemeIndex >= Themes.Count ? null
            : (string.IsNullOrEmpty(Themes[ThemeIndex].Url) ? null : Themes[ThemeIndex].Url);
    public string? CurrentThemeName =>
        ThemeIndex < 0 || ThemeIndex >= Themes.Count ? null : Themes[ThemeIndex].Name;
    // Language words (welcome, trial note, play category…) from the device status;
    // empty until the status call returns.
    private List<AlletoApi.Language> _languages = new();
    public List<AlletoApi.Language> Languages
    {
        get => _languages;
        set { if (SetProperty(ref _languages, value)) { OnPropertyChanged(nameof(Words)); OnPropertyChanged(nameof(ExpiryText)); } }
    }
    /// <summary>
    /// Lookup order: the language whose Code matches LanguageCode ignoring case (e.g. "DE" matches
    /// "de"), then the one coded exactly "en", then an empty dictionary. Before the status arrives
    /// Languages is empty, so every T call returns its fallback.
    /// </summary>
    public IReadOnlyDictionary<string, string> Words =>
        (Languages.FirstOrDefault(l => l.Code.Equals(LanguageCode, StringComparison.OrdinalIgnoreCase))
         ?? Languages.FirstOrDefault(l => l.Code == "en"))?.Words
        ?? new Dictionary<string, string>();
    /// <summary>
    /// A word that is present but blank counts as missing, so the fallback is used; a found word is
    /// trimmed.
    /// </summary>
    public string T(string key, string fallback) =>
        Words.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : fallback;

    // The playlist's own expiry (not the server device expiry).
    // null = couldn't determine; 0 = unlimited.
    private long? _playlistExpTs;
    public long? PlaylistExpTs { get => _playlistExpTs; set { if (SetProperty(ref _playlistExpTs, value)) OnPropertyChanged(nameof(ExpiryText)); } }
    /// <summary>
    /// Reads Playlist once before awaiting, so the request uses the playlist current at the call.
    /// </summary>
    private async Task LoadPlaylistExpiryAsync()
    {
        var p = Playlist;
        PlaylistExpTs = p == null ? null : await AlletoApi.PlaylistExpiryAsync(p);
    }

    // ── server bootstrap: one call, device status + playlist ─
    private const string SavedKey = "alleto.playlist";

    /// <summary>
    /// A saved manual playlist replaces the one the server reports, but only when host, user and
    /// pass are all stored. The themes are fetched after StatusLoaded is set, so the status screen
    /// can render before they arrive.
    /// </summary>
    public async Task StartAsync()
    {
        var st = await AlletoApi.GetDeviceStatusAsync();
        Registered = st.Registered;
        IsTrial = st.IsTrial;
        ExpireDate = st.ExpireDate;
        var playlist = st.Playlist;
        var saved = Prefs.GetDict(SavedKey);
        if (saved != null && saved.TryGetValue("host", out var h)
            && saved.TryGetValue("user", out var u) && saved.TryGetValue("pass", out var pw))
            playlist = Playlist.Manual(h, u, pw);
        Playlist = playlist;
        Languages = st.Languages;
        StatusLoaded = true;

        // Theme list up front so the page background applies even on the status screen.
        Themes = await AlletoApi.GetThemesAsync();
        if (ThemeIndex >= Themes.Count) ThemeIndex = 0;
    }

    // Enter with a saved playlist: straight to the section home — no category needed for the home grids.
    public async Task EnterBrowseAsync()
    {
        // Without a playlist nothing changes and the Check phase remains.
        if (Playlist == null) return;
        CheckCanGoBack = false;
        Phase = Phase.Home;
        await LoadLatestAsync();
    }

    // Latest movies / series added — one pass each, cached for the session.
    public async Task LoadLatestAsync()
    {
        var p = Playlist;
        if (p == null) return;
        LoadingHome = true;
        try
        {
            // Fire-and-forget: the expiry is fetched only while unknown, and ExpiryText refreshes
            // once PlaylistExpTs is set.
            if (PlaylistExpTs == null) _ = LoadPlaylistExpiryAsync();
            if (_allVods.Count == 0) _allVods = await AlletoApi.VodStreamsAsync(p);
            if (_allSeries.Count == 0) _allSeries = await AlletoApi.SeriesAsync(p);
            // The ten newest by AddedTs, newest first; a smaller pool gives fewer.
            LatestMovies = _allVods.OrderByDescending(m => m.AddedTs).Take(10).ToList();
            LatestSeries = _allSeries.OrderByDescending(m => m.AddedTs).Take(10).ToList();
        }
        finally { LoadingHome = false; }
    }

    public async Task OpenSectionAsync(Section s)
    {
        // Search and any open detail are cleared before the categories arrive, so the new section
        // starts unfiltered.
        Section = s; SearchText = ""; DetailItem = null; Phase = Phase.Section;
        await LoadCategoriesAsync();
    }

    public void GoHome()
    {
        // Playback stops along with the detail and the catch-up drawer.
        Stop(); DetailItem = null; CatchupOpen = false; Phase = Phase.Home;
    }

    public async Task LoadCategoriesAsync()
    {
        var p = Playlist;
        if (p == null) return;
        LoadingCategories = true;
        try
        {
            // Any section other than Live or Movies is treated as Series here and in every other
            // Section switch in this class.
            var all = Section switch
            {
                Section.Live => await AlletoApi.LiveCategoriesAsync(p),
                Section.Movies => await AlletoApi.VodCategoriesAsync(p),
                _ => await AlletoApi.SeriesCategoriesAsync(p),
            };
            // Hidden ids only filter the server categories; Favorites and Recent are prepended
            // afterwards, so they are always the first two entries.
            var hidden = HiddenCategoryIds(Section);
            Categories = new List<Category>
            {
                new(PseudoCategory.Favorites.Id, T("favorites", "Favorites")),
                new(PseudoCategory.Recent.Id, T("recent_viewed", "Recently Viewed")),
            }.Concat(all.Where(c => !hidden.Contains(c.Id))).ToList();

            // preload the section pool for pseudo-category browsing
            switch (Section)
            {
                case Section.Live: if (_allLive.Count == 0) _allLive = await AlletoApi.LiveStreamsAsync(p); break;
                case Section.Movies: if (_allVods.Count == 0) _allVods = await AlletoApi.VodStreamsAsync(p); break;
                default: if (_allSeries.Count == 0) _allSeries = await AlletoApi.SeriesAsync(p); break;
            }

            // The first real category is preferred over Favorites and Recent; if only the two
            // pseudo categories exist, Favorites is chosen. Setting it triggers LoadItemsAsync;
            // a category equal to the one already selected is no change, so it loads here.
            var first = Categories.FirstOrDefault(c => c.Id != PseudoCategory.Favorites.Id && c.Id != PseudoCategory.Recent.Id)
                        ?? Categories.FirstOrDefault();
            if (Equals(first, SelectedCategory)) _ = LoadItemsAsync();
            else SelectedCategory = first;
        }
        finally { LoadingCategories = false; }
    }

    /// <summary>
    /// Only the Live section is checked. For Favorites or Recent the member channels decide: if any
    /// of them has an adult-looking name, the whole pseudo category needs the PIN; otherwise the
    /// category name alone decides.
    /// </summary>
    public void SelectCategory(Category c)
    {
        bool adult = false;
        if (Section == Section.Live)
        {
            if (c.Id == PseudoCategory.Favorites.Id || c.Id == PseudoCategory.Recent.Id)
            {
                var ids = c.Id == PseudoCategory.Favorites.Id ? Favorites(Section.Live) : Recents(Section.Live).ToHashSet();
                adult = _allLive.Where(i => ids.Contains(i.Id)).Any(i => IsAdult(i.Name));
            }
            else adult = IsAdult(c.Name);
        }
        // The closure sets SelectedCategory once the PIN is accepted, and that setter loads the
        // items.
        if (adult) { PinChallenge = () => SelectedCategory = c; return; }
        SelectedCategory = c;
    }

    // no category-flag field on device categories — fall back to title keywords
    public static bool IsAdult(string name)
    {
        // A plain substring test ignoring case: "Adult Movies" and "XXX HD" both match, and so
        // would any longer word containing one of the keywords.
        var n = name.ToLowerInvariant();
        return n.Contains("xxx") || n.Contains("adult") || n.Contains("porn");
    }

    public async Task LoadItemsAsync()
    {
        var p = Playlist;
        var cat = SelectedCategory;
        // Without a playlist or a category the list is emptied and nothing is loaded.
        if (p == null || cat == null) { Items = new(); return; }
        LoadingItems = true;
        try
        {
            var all = Pool(Section);
            List<MediaItem> items;
            if (cat.Id == PseudoCategory.Favorites.Id)
            {
                var ids = Favorites(Section);
                items = all.Where(i => ids.Contains(i.Id)).ToList();
            }
            else if (cat.Id == PseudoCategory.Recent.Id)
            {
                // Keeps the recents order, most recent first; ids no longer in the pool become
                // null and are dropped by OfType.
                items = Recents(Section).Select(id => all.FirstOrDefault(i => i.Id == id)).OfType<MediaItem>().ToList();
            }
            else
            {
                items = all.Where(i => i.CategoryId == cat.Id).ToList();
            }
            // LiveSortIndex 1 sorts A-Z and 2 sorts Z-A, both ignoring case; any other value keeps
            // the pool's order.
            if (Section == Section.Live)
                items = LiveSortIndex switch
                {
                    1 => items.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
                    2 => items.OrderByDescending(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
                    _ => items,
                };
            else
                items = SortVod(items);
            Items = items;
            // Live browsing auto-plays the first channel when nothing live is playing, e.g. on
            // entering Live from a movie or from nothing.
            if (Section == Section.Live && (NowPlaying?.Kind != MediaKind.Live) && Items.Count > 0)
                await PlayAsync(Items[0]);
        }
        finally { LoadingItems = false; }
    }

    private List<MediaItem> Pool(Section s) => s switch
    {
        Section.Live => _allLive,
        Section.Movies => _allVods,
        _ => _allSeries,
    };

    /// <summary>
    /// Each branch returns a new list; any VodSort value not named above falls to the last branch,
    /// Z-A by name.
    /// </summary>
    private List<MediaItem> SortVod(List<MediaItem> list) => VodSort switch
    {
        VodSort.Added => list.OrderByDescending(i => i.AddedTs).ToList(),
        VodSort.Number => list.OrderBy(i => i.Num).ToList(),
        VodSort.Rating => list.OrderByDescending(i => i.Rating5).ToList(),
        VodSort.AZ => list.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
        _ => list.OrderByDescending(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
    };

    // ── detail ────────────────────────────────────────────────────────────
    public async Task OpenDetailAsync(MediaItem item)
    {
        // A Movie opens in Movies; every other kind opens in Series.
        var section = item.Kind == MediaKind.Movie ? Section.Movies : Section.Series;
        // Opened from outside its section, the section behind the detail loads as OpenSectionAsync
        // loads it, alongside the detail.
        var behind = Phase != Phase.Section || Section != section;
        Section = section;
        Phase = Phase.Section;
        DetailItem = item; VodInfo = null; Seasons = new(); Episodes = new(); SelectedSeason = null;
        if (behind) SearchText = "";
        // The category load starts here and runs alongside the detail request; it is awaited only
        // after the detail spinner is cleared.
        var categories = behind ? LoadCategoriesAsync() : Task.CompletedTask;
        var p = Playlist;
        // With no playlist LoadCategoriesAsync has already returned at once, so leaving here
        // leaves nothing pending.
        if (p == null) return;
        LoadingDetail = true;
        try
        {
            if (item.Kind == MediaKind.Movie)
                VodInfo = await AlletoApi.VodInfoAsync(p, item.Id);
            else if (item.Kind == MediaKind.Series && item.SeriesId is { } sid)
            {
                var si = await AlletoApi.SeriesInfoAsync(p, sid);
                Seasons = si.Seasons;
                Episodes = si.Episodes;
                SelectedSeason = Seasons.FirstOrDefault();
                if (string.IsNullOrEmpty(item.Trailer) && !string.IsNullOrEmpty(si.Trailer))
                {
                    // The item is changed in place, so SetProperty would see the same reference;
                    // DetailItem is raised by hand so bound views pick up the trailer.
                    item.Trailer = si.Trailer;   // from info.trailer, for GRID cards too
                    OnPropertyChanged(nameof(DetailItem));
                }
            }
        }
        finally { LoadingDetail = false; }
        await categories;
    }

    public void CloseDetail() => DetailItem = null;

    public static void OpenTrailer(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        // An empty id opens nothing; otherwise the id is appended as the v query value of a video
        // watch page.
        OpenUrl("https://www.youtube.com/watch?v=" + id);
    }

    // Browser companion — attach a playlist to this MAC.
    public void OpenActivate() => OpenUrl(Endpoints.ActivateUrl + "?mac=" + Uri.EscapeDataString(Mac));

    public static void OpenUrl(string url)
    {
        // UseShellExecute hands the URL to the system's default handler; any failure to launch is
        // swallowed.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    // ── playback ──────────────────────────────────────────────────────────
    public async Task PlayAsync(MediaItem item)
    {
        var p = Playlist;
        if (p == null) return;
        // A Series item never starts a stream here; it opens its detail instead.
        if (item.Kind == MediaKind.Series)   // a series card opens its detail instead
        {
            await OpenDetailAsync(item);
            return;
        }
        // Direct source stream (panel Xtream API).
        var type = item.Kind == MediaKind.Live ? "live" : "movie";
        var url = p.StreamUrl(type, item.Id, item.ContainerExt);
        // When no stream URL can be built, the current playback is left untouched.
        if (url == null) return;
        ClearCatchup();
        NowPlaying = item;
        NowPlayingTitle = item.Name;
        NowPlayingEpisode = null;
        NowPlayingUrl = url;
        MarkRecent(item);
        if (item.Kind == MediaKind.Live)
        {
            EpgNowNext = new();
            var epg = await AlletoApi.ShortEpgAsync(p, item.Id);
            // The EPG is applied only if the same channel is still playing after the await, so a
            // quick channel switch does not show the old channel's guide.
            if (NowPlaying?.Id == item.Id) EpgNowNext = epg;
        }
    }

    /// <summary>
    /// NowPlaying stays the series item, so recents and favorites attach to the series, not the
    /// episode; the title falls back to the series name when the episode has none.
    /// </summary>
    public void PlayEpisode(Episode ep, MediaItem seriesItem)
    {
        var p = Playlist;
        if (p == null) return;
        var url = p.StreamUrl("series", ep.Id, ep.ContainerExt);
        if (url == null) return;
        ClearCatchup();
        NowPlaying = seriesItem;
        NowPlayingEpisode = ep;
        NowPlayingTitle = string.IsNullOrEmpty(ep.Title) ? seriesItem.Name : ep.Title;
        NowPlayingUrl = url;
        MarkRecent(seriesItem);
    }

    public void Stop()
    {
        NowPlaying = null;
        NowPlayingUrl = null;
        NowPlayingEpisode = null;
        NowPlayingTitle = "";
        EpgNowNext = new();
        ClearCatchup();
    }

    // Player close: leaving a catch-up replay returns to live; elsewhere it stops playback.
    public void ExitPlayer()
    {
        // Only a catch-up replay on a live channel returns to that channel's live stream; every
        // other case stops playback.
        if (IsCatchupPlayback && NowPlaying is { Kind: MediaKind.Live } ch && Playlist is { } p)
        {
            ClearCatchup();
            NowPlayingTitle = ch.Name;
            NowPlayingUrl = p.StreamUrl("live", ch.Id, ch.ContainerExt);
            return;
        }
        Stop();
    }

    /// <summary>
    /// Resets all catch-up state; each new stream calls it before switching so a stale builder
    /// cannot shift the next one.
    /// </summary>
    private void ClearCatchup()
    {
        CatchupUrlBuilder = null;
        CatchupDurationSec = 0;
        OnPropertyChanged(nameof(IsCatchupPlayback));
    }

    // Panel drawer with the EPG programmes [now-arch, now]
    public async Task OpenCatchupAsync()
    {
        // Opens only for a playing live channel that has TvArchive set.
        if (Playlist is not { } p || NowPlaying is not { Kind: MediaKind.Live, TvArchive: true } ch) return;
        CatchupOpen = true; LoadingCatchup = true;
        try
        {
            var progs = await AlletoApi.FullEpgAsync(p, ch.Id);
            // The window is ArchiveDays × 24 hours, at least 24. With 3 days, a programme that
            // started 80 h ago is outside the 72 h window, and programmes not yet started (h < 0)
            // are dropped too.
            var windowH = Math.Max(1, ch.ArchiveDays) * 24.0;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            CatchupPrograms = progs.Where(e => { var h = (now - e.StartTs) / 3600.0; return h >= 0 && h < windowH; })
                                   .OrderBy(e => e.StartTs).ToList();
            // Days are sorted by string, and the last one, presumably today, is preselected.
            CatchupDays = CatchupPrograms.Select(e => e.Day).Distinct().OrderBy(d => d).ToList();
            SelectedCatchupDay = CatchupDays.LastOrDefault();
        }
        finally { LoadingCatchup = false; }
    }

    public void CloseCatchup() => CatchupOpen = false;

    // Catch-up playback: each extension is a fresh timeshift URL at a moved start
    // time point, with the remaining duration.
    public void PlayCatchup(EpgProgram prog)
    {
        if (Playlist is not { } p || NowPlaying is not { Kind: MediaKind.Live } ch) return;
        var total = prog.DurationMin;
        var url = p.TimeshiftUrl(ch.Id, prog.TimeshiftStart, total);
        if (url == null) return;
        NowPlayingTitle = ch.Name + " — " + prog.Title;
        CatchupDurationSec = total * 60.0;
        CatchupUrlBuilder = offsetMin =>
        {
            if (Playlist is not { } pl) return null;
            if (offsetMin == 0) return url;   // back at start → original
            // new start time point
            var parts = prog.TimeshiftStart.Split(':');   // "YYYY-MM-DD:HH-MM"
            if (parts.Length != 2) return null;
            var hm = parts[1].Split('-');
            if (hm.Length != 2 || !int.TryParse(hm[0], out var h) || !int.TryParse(hm[1], out var m)) return null;
            // E.g. start "…:23-30" with offset 45: t = 1410 + 45 = 1455, which passes 1440,
            // becomes 15 and moves the date forward one day, giving "…:00-15".
            var t = h * 60 + m + offsetMin;
            var day = parts[0];
            if (t >= 1440)
            {
                t -= 1440;
                if (DateTime.TryParseExact(day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var d))
                    day = d.AddDays(1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }
            var shifted = $"{day}:{t / 60:00}-{t % 60:00}";
            // The remaining duration is never below one minute, even when the offset reaches the
            // programme's end.
            return pl.TimeshiftUrl(ch.Id, shifted, Math.Max(1, total - offsetMin));
        };
        OnPropertyChanged(nameof(IsCatchupPlayback));
        // The URL is set last, so anything reacting to its change already sees the builder and
        // duration in place.
        NowPlayingUrl = url;   // initial load
    }

    // ── favorites & recents ───────────────────────────────────────────────
    private static string FavKey(Section s) => s switch
    {
        Section.Live => "alleto.fav.live",
        Section.Movies => "alleto.fav.vod",
        _ => "alleto.fav.series",
    };
    private static string RecentKey(Section s) => s switch
    {
        Section.Live => "alleto.recent.live",
        Section.Movies => "alleto.recent.vod",
        _ => "alleto.recent.series",
    };

    /// <summary>
    /// A new set on every call; changes to it are saved only when passed back to Prefs.Set.
    /// </summary>
    public HashSet<string> Favorites(Section s) => Prefs.GetStrings(FavKey(s)).ToHashSet();
    public bool IsFavorite(MediaItem item) => Favorites(SectionFor(item)).Contains(item.Id);

    // Raised on every favorites mutation (add/remove in any section).
    public event System.Action? FavoritesChanged;

    public void ToggleFavorite(MediaItem item)
    {
        var s = SectionFor(item);
        var set = Favorites(s);
        // Remove fails only when the id was absent, so one call toggles either way.
        if (!set.Remove(item.Id)) set.Add(item.Id);
        Prefs.Set(FavKey(s), set);
        FavoritesChanged?.Invoke();
        // NowPlaying is raised with its unchanged value only so bound favorite indicators re-read
        // IsFavorite.
        OnPropertyChanged(nameof(NowPlaying));   // refresh heart state
    }

    public List<string> Recents(Section s) => Prefs.GetStrings(RecentKey(s));

    private void MarkRecent(MediaItem item)
    {
        var s = SectionFor(item);
        // Moves the id to the front without duplicates and keeps at most the 50 newest.
        var list = Recents(s).Where(id => id != item.Id).ToList();
        list.Insert(0, item.Id);
        Prefs.Set(RecentKey(s), list.Take(50));
    }

    private static Section SectionFor(MediaItem item) => item.Kind switch
    {
        MediaKind.Live => Section.Live,
        MediaKind.Movie => Section.Movies,
        _ => Section.Series,
    };

    // ── actions ───────────────────────────────────────────────────────────
    public void ChangePlaylist()
    {
        // Back is offered only when a library already exists to go back to.
        CheckCanGoBack = Playlist != null;
        Phase = Phase.Check;
    }

    public Task ConnectDemoAsync() => ConnectAsync(Playlist.Manual(Endpoints.DemoHost, Endpoints.DemoUser, Endpoints.DemoPass));

    public Task ConnectManualAsync(string host, string user, string pass) =>
        ConnectAsync(Playlist.Manual(host.Trim(), user.Trim(), pass));

    public async Task ConnectAsync(Playlist p, bool persist = true)
    {
        Connecting = true; ConnectError = null;
        // validate: live categories first, then VOD categories
        var cats = await AlletoApi.LiveCategoriesAsync(p);
        // Live categories are tried first; VOD categories are fetched only when that list is
        // empty, and the playlist is rejected only when both are empty.
        var total = cats.Count == 0 ? await AlletoApi.VodCategoriesAsync(p) : cats;
        if (cats.Count == 0 && total.Count == 0)
        {
            ConnectError = "Couldn't reach that playlist. Check the address and credentials.";
            // Connecting is cleared on failure, and the current Playlist and caches stay as they
            // were.
            Connecting = false;
            return;
        }
        Playlist = p;
        PlaylistExpTs = null;
        _ = RefreshDeviceWordsAsync();   // immediately in the client's mobile language
        // Saved under the same key and the same three entries StartAsync reads back.
        if (persist) Prefs.Set(SavedKey, new Dictionary<string, string> { ["host"] = p.Host, ["user"] = p.Username, ["pass"] = p.Password });
        Connecting = false;
        CheckCanGoBack = false;   // from a fresh entry the library is the way back
        // Pools and lists are emptied after the switch, so the latest grids and items are rebuilt
        // from the new playlist.
        _allLive = new(); _allVods = new(); _allSeries = new(); Categories = new(); Items = new(); LatestMovies = new(); LatestSeries = new();
        Phase = Phase.Home;
        await LoadLatestAsync();
    }

    private async Task RefreshDeviceWordsAsync()
    {
        var st = await AlletoApi.GetDeviceStatusAsync();
        // Keeps the current words when the server returns no languages.
        if (st.Languages.Count > 0) Languages = st.Languages;
        Registered = st.Registered;
        IsTrial = st.IsTrial;
        ExpireDate = st.ExpireDate;
    }

    public void Disconnect()
    {
        PlaylistExpTs = null;
        Prefs.Remove(SavedKey);
        Playlist = null;
        // Only NowPlaying and its URL are cleared here; the episode, title and EPG are not
        // touched.
        Categories = new(); Items = new(); NowPlaying = null; NowPlayingUrl = null;
        _allLive = new(); _allVods = new(); _allSeries = new(); LatestMovies = new(); LatestSeries = new();
        CheckCanGoBack = false;
        Phase = Phase.Check;
    }

    public async Task RefreshAsync()
    {
        // Emptying the pools forces a fresh fetch; the reload follows the current screen,
        // categories in a section and latest grids elsewhere.
        _allLive = new(); _allVods = new(); _allSeries = new(); LatestMovies = new(); LatestSeries = new();
        PlaylistExpTs = null;
        _ = RefreshDeviceWordsAsync();
        if (Phase == Phase.Section) await LoadCategoriesAsync();
        else await LoadLatestAsync();
    }

    // ── Settings: live sort, categories/adult, parental, language, about ──
    private int _liveSortIndex = Prefs.GetInt("alleto.liveSortIndex", 0);
    // 0 Default (playlist order) · 1 A-Z · 2 Z-A
    public int LiveSortIndex
    {
        get => _liveSortIndex;
        set
        {
            // Saved and acted on only when the value actually changes; the items reload only while
            // the Live section is on screen.
            if (!SetProperty(ref _liveSortIndex, value)) return;
            Prefs.Set("alleto.liveSortIndex", value);
            OnPropertyChanged(nameof(LiveSortTitle));
            if (Phase == Phase.Section && Section == Section.Live) _ = LoadItemsAsync();
        }
    }
    /// <summary>
    /// Out-of-range stored values read as the nearest title, e.g. 5 shows "Z-A" and -1 shows
    /// "Default".
    /// </summary>
    public string LiveSortTitle => new[] { "Default", "A-Z", "Z-A" }[Math.Clamp(LiveSortIndex, 0, 2)];

    /// <summary>
    /// Falls back to "en" when no language has been saved.
    /// </summary>
    private string _languageCode = Prefs.GetString("alleto.language") ?? "en";
    public string LanguageCode
    {
        get => _languageCode;
        set
        {
            if (!SetProperty(ref _languageCode, value)) return;
            Prefs.Set("alleto.language", value);
            OnPropertyChanged(nameof(LanguageUpper));
            OnPropertyChanged(nameof(Words));
            OnPropertyChanged(nameof(ExpiryText));
        }
    }
    public string LanguageUpper => LanguageCode.ToUpperInvariant();

    /// <summary>
    /// Saved whenever it changes; without a saved value a built-in default applies.
    /// </summary>
    private string _parentalPin = Prefs.GetString("alleto.pin") ?? "123456";   // default PIN
    public string ParentalPin
    {
        get => _parentalPin;
        set { if (SetProperty(ref _parentalPin, value)) Prefs.Set("alleto.pin", value); }
    }

    private static string HiddenKey(Section s) => s switch
    {
        Section.Live => "alleto.hide.live",
        Section.Movies => "alleto.hide.vod",
        _ => "alleto.hide.series",
    };
    public HashSet<string> HiddenCategoryIds(Section s) => Prefs.GetStrings(HiddenKey(s)).ToHashSet();

    /// <summary>
    /// Replaces the whole hidden set for the section; the categories reload only if that section is
    /// on screen.
    /// </summary>
    public void SetHidden(HashSet<string> ids, Section s)
    {
        Prefs.Set(HiddenKey(s), ids);
        if (Phase == Phase.Section && Section == s) _ = LoadCategoriesAsync();
    }

    // Unfiltered category list for the Manage Categories editor.
    public async Task<List<Category>> AllCategoriesAsync(Section s)
    {
        var p = Playlist;
        if (p == null) return new();
        return s switch
        {
            Section.Live => await AlletoApi.LiveCategoriesAsync(p),
            Section.Movies => await AlletoApi.VodCategoriesAsync(p),
            _ => await AlletoApi.SeriesCategoriesAsync(p),
        };
    }

    public string CheckStatusText
    {
        get
        {
            // The no-playlist message waits for StatusLoaded, so it is not shown before the device
            // status has arrived.
            if (Playlist == null && StatusLoaded) return "No playlist is attached to this device yet.\nAttach one to this MAC on alleto.example, or connect a playlist manually below.";
            return IsTrial switch
            {
                0 => string.IsNullOrEmpty(ExpireDate) ? "Your free trial is active." : $"Your free trial is active until {ExpireDate}.",
                2 => "Your ALLETO Lifetime is active.",
                _ => Playlist != null ? "Tap START to open your library." : "",
            };
        }
    }

    // playlist expiry from the panel's own exp_date
    public string ExpiryText
    {
        get
        {
            // Tries the "your_playlist_expires" word, then "playlist_expires" followed by a colon,
            // then the English text with a colon.
            string label = T("your_playlist_expires", T("playlist_expires", "Your playlist expires") + ":");
            // A null timestamp, not yet known, shows the label alone.
            if (PlaylistExpTs is not { } ts) return label;
            if (ts == 0)
                return label + " " + T("Unlimited", "Unlimited");
            var dt = DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime();
            // Rounded up and floored at 0: 2.3 days left shows 3, and a past date shows 0.
            var days = Math.Max(0, (int)Math.Ceiling((dt - DateTimeOffset.Now).TotalDays));
            // Dates after 2100 are shown as unlimited, just as 0 is.
            if (dt.Year > 2100) return label + " " + T("Unlimited", "Unlimited");
            return $"{label} {dt:dd.MM.yyyy} ({days} {T("days_left", "days left")})";
        }
    }
    /// <summary>
    /// Same IsTrial codes as CheckStatusText: 0 trial, 2 lifetime, anything else expired or none.
    /// </summary>
    public string AccountStatusText => IsTrial switch
    {
        0 => "Trial",
        2 => "Lifetime",
        _ => "Expired / none",
    };
    /// <summary>
    /// Read once when the store is built; OpenActivate sends it in the activation link.
    /// </summary>
    public string Mac { get; } = AlletoApi.DeviceId;
}
