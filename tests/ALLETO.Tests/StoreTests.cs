using System.Net;
using System.Text;
using NorviLia.Model;
using NorviLia.Services;
using Xunit;
using static ALLETO.Tests.StandIn;

namespace ALLETO.Tests;

/// <summary>The jobs past the check screen, through the store as the screens drive it, against the stand-in server.</summary>
public class StoreTests
{
    private static async Task<AppStore> Connected(string user = "alice", string pass = "secret")
    {
        await Start();
        var s = new AppStore();
        await s.ConnectManualAsync(Root, user, pass);
        Assert.Equal(Phase.Home, s.Phase);
        return s;
    }

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    [Fact]
    public async Task Device_status_before_and_after_registering_through_the_activate_page()
    {
        await Start();
        Prefs.Remove("alleto.playlist");
        Prefs.Remove("alleto.device.mac");
        var s = new AppStore();
        await s.StartAsync();
        Assert.False(s.Registered);
        Assert.Null(s.Playlist);
        Assert.StartsWith("No playlist is attached", s.CheckStatusText);
        Assert.Equal(4, s.Themes.Count);

        using var http = new HttpClient();
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["mac"] = s.Mac, ["url"] = $"{Root}/get.php?username=alice&password=secret&type=m3u_plus",
        });
        (await http.PostAsync(Endpoints.ActivateUrl, form)).EnsureSuccessStatusCode();
        await s.StartAsync();
        Assert.True(s.Registered);
        Assert.Equal(0, s.IsTrial);
        Assert.Equal(new Playlist(Root, "alice", "secret"), s.Playlist);
        Assert.Contains("Your free trial is active until " + s.ExpireDate, s.CheckStatusText);
    }

    [Fact]
    public async Task Manual_connection_is_validated_by_the_panel_saved_and_used_on_the_next_start()
    {
        await Start();
        var s = new AppStore();
        await s.ConnectManualAsync(Root, "alice", "wrong");
        Assert.Equal("Couldn't reach that playlist. Check the address and credentials.", s.ConnectError);
        Assert.Equal(Phase.Check, s.Phase);

        await s.ConnectManualAsync(" " + Root + "/ ", " alice ", "secret");
        Assert.Null(s.ConnectError);
        Assert.Equal(Phase.Home, s.Phase);
        var next = new AppStore();
        await next.StartAsync();
        Assert.Equal(new Playlist(Root, "alice", "secret"), next.Playlist);
    }

    [Fact]
    public async Task Demo_and_home_rows_show_the_ten_newest_and_the_expiry_line()
    {
        await Start();
        var s = new AppStore();
        await s.ConnectDemoAsync();
        Assert.Equal(new Playlist(Endpoints.DemoHost, "demo", "demo"), s.Playlist);
        Assert.Equal(Phase.Home, s.Phase);
        Assert.Equal(new[] { "214", "211", "208", "204", "206", "212", "202", "209", "201", "205" }, s.LatestMovies.Select(m => m.Id));
        Assert.Equal(10, s.LatestSeries.Count);
        await Until(() => s.PlaylistExpTs != null);
        Assert.EndsWith($"(14 {s.T("days_left", "days left")})", s.ExpiryText);

        await s.ConnectManualAsync(Root, "bob", "hunter2");
        await Until(() => s.PlaylistExpTs != null);
        Assert.EndsWith(" " + s.T("Unlimited", "Unlimited"), s.ExpiryText);
    }

    [Fact]
    public async Task Live_categories_put_favorites_and_recent_first_leave_hidden_out_and_play_the_first_channel()
    {
        var s = await Connected();
        s.SetHidden(new HashSet<string> { "3" }, Section.Live);
        await s.OpenSectionAsync(Section.Live);
        Assert.Equal(new[] { "__fav__", "__recent__", "1", "2", "4" }, s.Categories.Select(c => c.Id));
        await Until(() => s.NowPlaying != null && s.EpgNowNext.Count > 0);
        Assert.Equal(new[] { "101", "102", "103" }, s.Items.Select(i => i.Id));
        Assert.Equal(new Uri($"{Root}/live/alice/secret/101.ts"), s.NowPlayingUrl);
        Assert.InRange(Now, s.EpgNowNext[0].StartTs, s.EpgNowNext[0].StopTs);
        Assert.True(s.EpgNowNext[1].StartTs >= s.EpgNowNext[0].StopTs);

        s.ToggleFavorite(s.Items[2]);
        s.SelectCategory(s.Categories[0]);
        await Until(() => s.Items.Select(i => i.Id).SequenceEqual(new[] { "103" }));
        s.SelectCategory(s.Categories[1]);
        await Until(() => s.Items.FirstOrDefault()?.Id == "101");
        s.SelectCategory(s.Categories[2]);
        s.LiveSortIndex = 1;
        await Until(() => s.Items.Select(i => i.Id).SequenceEqual(new[] { "103", "102", "101" }));
        s.LiveSortIndex = 2;
        await Until(() => s.Items.Select(i => i.Id).SequenceEqual(new[] { "101", "102", "103" }));
        s.SearchText = "report";
        Assert.Equal("102", Assert.Single(s.FilteredItems).Id);

        s.LiveSortIndex = 0;
        s.ToggleFavorite(s.Items[2]);
        s.SetHidden(new HashSet<string>(), Section.Live);
    }

    [Fact]
    public async Task Live_opened_again_or_after_the_demo_loads_its_first_category_in_the_live_order_and_plays()
    {
        var s = await Connected();
        await s.OpenSectionAsync(Section.Live);
        await Until(() => s.NowPlaying?.Id == "101");
        s.GoHome();
        s.LiveSortIndex = 1;
        await s.OpenSectionAsync(Section.Live);
        await Until(() => s.NowPlaying?.Id == "103");
        Assert.Equal(new[] { "103", "102", "101" }, s.Items.Select(i => i.Id));
        s.LiveSortIndex = 0;

        s.GoHome();
        s.ChangePlaylist();
        await s.ConnectDemoAsync();
        await s.OpenSectionAsync(Section.Live);
        await Until(() => s.NowPlaying?.Id == "101");
        Assert.Equal(new Uri($"{Endpoints.DemoHost}/live/demo/demo/101.ts"), s.NowPlayingUrl);
    }

    [Fact]
    public async Task Catch_up_lists_the_archive_window_plays_by_timeshift_url_and_returns_to_live()
    {
        var s = await Connected();
        await s.OpenSectionAsync(Section.Live);
        await Until(() => s.NowPlaying?.Id == "101");
        await s.OpenCatchupAsync();
        Assert.NotEmpty(s.CatchupPrograms);
        Assert.All(s.CatchupPrograms, p => Assert.InRange(Now - p.StartTs, 0, 3 * 86400));
        Assert.Equal(s.CatchupDays.Last(), s.SelectedCatchupDay);
        Assert.All(s.CatchupDayPrograms, p => Assert.Equal(s.SelectedCatchupDay, p.Day));

        var prog = s.CatchupDayPrograms[0];
        s.PlayCatchup(prog);
        Assert.True(s.IsCatchupPlayback);
        Assert.Equal($"{Root}/timeshift/alice/secret/{prog.DurationMin}/{prog.TimeshiftStart}/101.m3u8", s.NowPlayingUrl!.ToString());
        using var http = new HttpClient();
        Assert.StartsWith("#EXTM3U", await http.GetStringAsync(s.NowPlayingUrl));

        s.ExitPlayer();
        Assert.False(s.IsCatchupPlayback);
        Assert.Equal(new Uri($"{Root}/live/alice/secret/101.ts"), s.NowPlayingUrl);
    }

    [Fact]
    public void A_catch_up_jump_past_midnight_moves_to_the_next_day_with_the_time_left()
    {
        var s = new AppStore
        {
            Playlist = new Playlist("http://panel", "u", "p"),
            NowPlaying = new MediaItem { Kind = MediaKind.Live, Id = "7", Name = "Seven" },
        };
        s.PlayCatchup(new EpgProgram("1", "Late Show", "", "2024-05-01 23:30:00", "2024-05-02 01:00:00", 0, 5400));
        Assert.Equal("http://panel/timeshift/u/p/90/2024-05-01:23-30/7.m3u8", s.NowPlayingUrl!.ToString());
        Assert.Equal("Seven — Late Show", s.NowPlayingTitle);
        Assert.Equal("http://panel/timeshift/u/p/70/2024-05-01:23-50/7.m3u8", s.CatchupUrlBuilder!(20)!.ToString());
        Assert.Equal("http://panel/timeshift/u/p/45/2024-05-02:00-15/7.m3u8", s.CatchupUrlBuilder!(45)!.ToString());
    }

    [Fact]
    public async Task Movies_sort_search_open_their_detail_and_play()
    {
        var s = await Connected();
        await s.OpenSectionAsync(Section.Movies);
        await Until(() => s.Items.Count > 0);
        var panelOrder = (await AlletoApi.VodStreamsAsync(s.Playlist!)).Where(m => m.CategoryId == s.SelectedCategory!.Id).Select(m => m.Id).ToList();
        s.VodSort = VodSort.Number;
        Assert.Equal(panelOrder, s.Items.Select(m => m.Id));
        s.VodSort = VodSort.Added;
        Assert.Equal(s.Items.OrderByDescending(m => m.AddedTs).Select(m => m.Id), s.Items.Select(m => m.Id));
        s.VodSort = VodSort.Rating;
        Assert.Equal(s.Items.OrderByDescending(m => m.Rating5).Select(m => m.Rating5), s.Items.Select(m => m.Rating5));
        s.VodSort = VodSort.AZ;
        Assert.Equal(s.Items.Select(m => m.Name).Order(StringComparer.CurrentCultureIgnoreCase), s.Items.Select(m => m.Name));
        s.VodSort = VodSort.ZA;
        Assert.Equal(s.Items.Select(m => m.Name).OrderDescending(StringComparer.CurrentCultureIgnoreCase), s.Items.Select(m => m.Name));
        var name = s.Items[0].Name;
        s.SearchText = name[..4].ToUpperInvariant();
        Assert.Contains(s.FilteredItems, m => m.Name == name);
        Assert.All(s.FilteredItems, m => Assert.Contains(name[..4], m.Name, StringComparison.OrdinalIgnoreCase));

        var movie = (await AlletoApi.VodStreamsAsync(s.Playlist!)).First(m => m.Id == "201");
        await s.OpenDetailAsync(movie);
        Assert.Same(movie, s.DetailItem);
        Assert.NotEqual("", s.VodInfo!.Plot);
        Assert.NotEqual("", s.VodInfo.Trailer);
        await s.PlayAsync(movie);
        Assert.Equal(new Uri($"{Root}/movie/alice/secret/201.mkv"), s.NowPlayingUrl);
        Assert.Equal("201", s.Recents(Section.Movies)[0]);
    }

    [Fact]
    public async Task Series_detail_lists_every_season_in_order_and_plays_an_episode()
    {
        var s = await Connected();
        var show = (await AlletoApi.SeriesAsync(s.Playlist!)).First(i => i.Id == "301");
        await s.OpenDetailAsync(show);
        Assert.Equal(new[] { 1, 2, 3 }, s.Seasons.Select(x => x.Id));
        Assert.Equal("Season 3", s.Seasons[2].Name);
        Assert.Equal(1, s.SelectedSeason!.Id);
        s.SelectedSeason = s.Seasons[2];
        var eps = s.SeasonEpisodes;
        Assert.Equal(new[] { "4006", "4007" }.Order(), eps.Select(e => e.Id).Order());
        Assert.Equal(eps.Select(e => e.EpisodeNum).Order(), eps.Select(e => e.EpisodeNum));

        s.PlayEpisode(eps[0], show);
        Assert.Equal(new Uri($"{Root}/series/alice/secret/{eps[0].Id}.mp4"), s.NowPlayingUrl);
        Assert.Same(eps[0], s.NowPlayingEpisode);
        s.ExitPlayer();
        Assert.Null(s.NowPlayingUrl);

        // Opened from home, the detail has the section's own categories and first titles behind it.
        s.CloseDetail();
        Assert.Equal(new[] { "Crime", "Sci-Fi", "Documentary" }, s.Categories.Skip(2).Select(c => c.Name));
        await Until(() => s.Items.Select(i => i.Id).Order().SequenceEqual(new[] { "301", "302", "303", "304" }));
    }

    [Fact]
    public async Task Settings_apply_language_words_themes_and_change_playlist()
    {
        await Start();
        var s = new AppStore();
        await s.StartAsync();
        await s.ConnectManualAsync(Root, "alice", "secret");
        s.LanguageCode = "de";
        Assert.Equal("Live-TV", s.T("live_tv", "Live TV"));
        s.LanguageCode = "xx";
        Assert.Equal("Live TV", s.T("live_tv", "?"));
        s.LanguageCode = "en";

        s.ThemeIndex = 2;
        Assert.Equal("Sunset", s.CurrentThemeName);
        Assert.EndsWith("/img/bg-sunset.png", s.CurrentThemeUrl);
        Assert.Equal(2, new AppStore().ThemeIndex);
        s.ThemeIndex = 0;
        Assert.Null(s.CurrentThemeUrl);
        Prefs.Set("alleto.theme", 9);
        var next = new AppStore();
        await next.StartAsync();
        Assert.Equal(0, next.ThemeIndex);

        s.ChangePlaylist();
        Assert.Equal(Phase.Check, s.Phase);
        Assert.True(s.CheckCanGoBack);
        s.GoHome();
        Assert.Equal(Phase.Home, s.Phase);
    }

    [Fact]
    public async Task Panel_variants_null_expiry_episode_arrays_and_stop_times_are_read()
    {
        var root = "http://127.0.0.1:" + FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add(root + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                var body = ctx.Request.QueryString["action"] switch
                {
                    "get_series_info" => "{\"seasons\":[],\"episodes\":[[{\"id\":\"9\",\"episode_num\":2,\"title\":\"Two\"},{\"id\":\"8\",\"episode_num\":1,\"title\":\"\"}]]}",
                    "get_short_epg" => "{\"epg_listings\":[{\"id\":\"1\",\"title\":\"TmV3cw==\",\"description\":\"plain\",\"start\":\"2024-01-01 10:00:00\",\"stop\":\"2024-01-01 11:00:00\",\"start_timestamp\":\"1704103200\",\"stop_timestamp\":\"1704106800\"}]}",
                    _ => "{\"user_info\":{\"exp_date\":\"null\"}}",
                };
                var bytes = Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
        var p = new Playlist(root, "u", "p");
        Assert.Equal(0, await AlletoApi.PlaylistExpiryAsync(p));
        var si = await AlletoApi.SeriesInfoAsync(p, "1");
        Assert.Equal("Season 1", Assert.Single(si.Seasons).Name);
        Assert.Equal(new[] { "Episode 1", "Two" }, si.Episodes.Select(e => e.DisplayTitle));
        var epg = Assert.Single(await AlletoApi.ShortEpgAsync(p, "1"));
        Assert.Equal(("News", "plain", "10:00 ~ 11:00", 60), (epg.Title, epg.Desc, epg.TimeRange, epg.DurationMin));
        listener.Stop();
    }
}
