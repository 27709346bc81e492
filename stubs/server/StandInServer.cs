// Stand-in for the device service and the Xtream-style provider panel: all routes, answers computed from data.json and the request.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;

public static class StandInServer
{
    // Configures the server without starting it. No --urls: http://127.0.0.1:8090.
    public static WebApplication Build(string[] args)
    {
        var dir = Path.GetDirectoryName(typeof(StandInServer).Assembly.Location) is { Length: > 0 } d ? d : AppContext.BaseDirectory;
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = dir });
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:8090");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = null;
            o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
        });
        var app = builder.Build();
        var data = StandInData.Load(Path.Combine(dir, "data.json"));
        var media = new Media(Path.Combine(dir, "media"));
        var devices = new ConcurrentDictionary<string, (string Url, DateTime At)>();

        // ---- device service ----
        app.MapGet("/api/playlist_information/{mac}/{platform}", (string mac) =>
        {
            var reg = devices.TryGetValue(Mac(mac), out var dev);
            return Results.Json(new
            {
                mac_registered = reg,
                is_trial = reg ? 0 : 1,
                expire_date = reg ? dev.At.AddDays(data.TrialDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "",
                urls = reg ? [dev.Url] : Array.Empty<string>(),
                languages = data.Languages.Select(l => new { code = l.Code, name = l.Name, words = l.Words }),
            });
        });
        app.MapGet("/api/get_app_setting/{mac}/{platform}", (HttpRequest r) => Results.Json(new
        {
            themes = data.Themes.Select(t => new { name = t.Name, url = t.Image == "" ? "" : Img(r, t.Image) }),
        }));
        app.MapGet("/activate", (string? mac) => Html(200,
            $"<form method=\"post\" action=\"/activate\"><p>Device MAC: <input name=\"mac\" value=\"{Enc(mac ?? "")}\"></p>" +
            "<p>Playlist address (m3u, with username= and password=):<br><input name=\"url\" size=\"80\"></p>" +
            "<p><button type=\"submit\">Activate</button></p></form>"));
        app.MapPost("/activate", async (HttpRequest r) =>
        {
            var f = r.HasFormContentType ? await r.ReadFormAsync() : FormCollection.Empty;
            string mac = Mac(f["mac"].ToString()), url = f["url"].ToString().Trim();
            if (mac == "") return Html(400, "<p>Missing device MAC address.</p>");
            if (!url.Contains("username=") || !url.Contains("password="))
                return Html(400, "<p>The playlist address must contain username= and password=.</p>");
            devices[mac] = (url, DateTime.UtcNow);
            return Html(200, $"<p>Device {Enc(mac)} is now registered with {Enc(url)}.</p>");
        });

        // ---- provider panel, at the root and under /demo ----
        Account? Auth(string? u, string? p) => data.Accounts.FirstOrDefault(a => a.Username == u && a.Password == p);
        Movie? FindMovie(int id) => data.Movies.FirstOrDefault(m => m.Id == id);
        Channel? FindChannel(int id) => data.Channels.FirstOrDefault(c => c.Id == id);
        async Task<IResult> Serve(string u, string p, bool known, string file, string type) =>
            Auth(u, p) is null ? Denied() : !known ? Results.NotFound() : Results.File(await media.Get(file), type, enableRangeProcessing: true);

        foreach (var pre in new[] { "", "/demo" })
        {
            app.MapGet(pre + "/player_api.php", (HttpRequest r) => Api(r));
            app.MapGet(pre + "/live/{u}/{p}/{id:int}.ts", (string u, string p, int id) =>
                Serve(u, p, FindChannel(id) != null, "live.ts", "video/mp2t"));
            // Every movie plays one generated clip whose container comes from the catalogue entry,
            // and the {ext} in the path is never read, whereas a real panel streams that title's
            // own file.
            app.MapGet(pre + "/movie/{u}/{p}/{id:int}.{ext}", (string u, string p, int id) =>
                Serve(u, p, FindMovie(id) != null, "movie." + FindMovie(id)?.Ext, Mime(FindMovie(id)?.Ext)));
            app.MapGet(pre + "/series/{u}/{p}/{id:int}.{ext}", (string u, string p, int id) =>
            {
                // The episode id only selects its series, so each episode of a series gets the
                // same generated clip, unlike a real panel, which serves that episode's own file.
                var s = data.Series.FirstOrDefault(s => s.Seasons.Any(x => x.Eps.Any(e => e.Id == id)));
                return Serve(u, p, s != null, "episode." + s?.Ext, Mime(s?.Ext));
            });
            app.MapGet(pre + "/timeshift/{u}/{p}/{dur}/{start}/{id:int}.m3u8", (string u, string p, string dur, string start, int id) =>
            {
                var bad = Timeshift(u, p, dur, start, id);
                if (bad != null) return bad;
                // In this stub dur only sets how many 24-second segments are listed, at most five,
                // and start is checked but picks nothing; a real catch-up archive returns the
                // channel's recording from that start.
                var n = Math.Clamp((int)Math.Ceiling(int.Parse(dur) * 60.0 / Media.ClipSeconds), 1, 5);
                var sb = new StringBuilder($"#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:{Media.ClipSeconds}\n#EXT-X-MEDIA-SEQUENCE:0\n#EXT-X-PLAYLIST-TYPE:VOD\n");
                for (var i = 0; i < n; i++)
                    sb.Append(i > 0 ? "#EXT-X-DISCONTINUITY\n" : "").Append($"#EXTINF:{Media.ClipSeconds}.0,\n{id}/{i}.ts\n");
                return Results.Text(sb.Append("#EXT-X-ENDLIST\n").ToString(), "application/vnd.apple.mpegurl");
            });
            // The segment number is not bound, so every segment is the same generated live clip.
            app.MapGet(pre + "/timeshift/{u}/{p}/{dur}/{start}/{id:int}/{seg:int}.ts", async (string u, string p, string dur, string start, int id) =>
                Timeshift(u, p, dur, start, id) ?? Results.File(await media.Get("live.ts"), "video/mp2t", enableRangeProcessing: true));
        }
        app.MapGet("/img/{name}.png", async (string name) =>
            System.Text.RegularExpressions.Regex.IsMatch(name, "^[a-z0-9-]{1,40}$")
                ? Results.File(await media.Get($"img/{name}.png"), "image/png") : Results.NotFound());
        return app;

        IResult? Timeshift(string u, string p, string dur, string start, int id)
        {
            if (Auth(u, p) is null) return Denied();
            if (!int.TryParse(dur, out var mins) || mins <= 0 ||
                !DateTime.TryParseExact(start, "yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _))
                return Results.BadRequest("duration must be minutes and start YYYY-MM-DD:HH-MM");
            var c = FindChannel(id);
            return c == null ? Results.NotFound("unknown channel") : c.Archive == 0 ? Results.NotFound("channel has no archive") : null;
        }

        IResult Api(HttpRequest r)
        {
            var q = r.Query;
            var acc = Auth(q["username"], q["password"]);
            if (acc == null) return Denied();
            var cat = q["category_id"].ToString() is { Length: > 0 } cc ? cc : null;
            int Int(string k) => int.TryParse(q[k], out var v) ? v : 0;
            var now = DateTimeOffset.UtcNow;
            string I(string name) => Img(r, name);
            switch (q["action"].ToString())
            {
                case "":
                    // exp_date and created_at are worked out from the current time, and the trial
                    // flag and connection counts are fixed, rather than read from a stored
                    // account, so the timestamps change on every call.
                    return Results.Json(new
                    {
                        user_info = new
                        {
                            username = acc.Username, password = acc.Password, auth = 1, status = "Active",
                            exp_date = acc.ExpDays is int days ? now.AddDays(days).ToUnixTimeSeconds().ToString() : null,
                            is_trial = "0", active_cons = "0", created_at = now.AddDays(-365).ToUnixTimeSeconds().ToString(), max_connections = "1",
                        },
                        server_info = new
                        {
                            url = r.Host.Host, port = (r.Host.Port ?? (r.IsHttps ? 443 : 80)).ToString(), server_protocol = r.Scheme,
                            timezone = "UTC", timestamp_now = now.ToUnixTimeSeconds(), time_now = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        },
                    });
                case "get_live_categories": return Cats(data.LiveCategories);
                case "get_vod_categories": return Cats(data.VodCategories);
                case "get_series_categories": return Cats(data.SeriesCategories);
                case "get_live_streams":
                    return Results.Json(data.Channels.Where(c => cat == null || c.Cat == cat).Select((c, i) => new
                    {
                        num = i + 1, name = c.Name, stream_type = "live", stream_id = c.Id, stream_icon = I("ch" + c.Id),
                        epg_channel_id = c.Epg, added = c.Added.ToString(), category_id = c.Cat, custom_sid = "",
                        tv_archive = c.Archive > 0 ? 1 : 0, direct_source = "", tv_archive_duration = c.Archive,
                    }));
                case "get_vod_streams":
                    return Results.Json(data.Movies.Where(m => cat == null || m.Cat == cat).Select((m, i) => new
                    {
                        num = i + 1, name = m.Name, stream_type = "movie", stream_id = m.Id, stream_icon = I("mv" + m.Id),
                        rating = m.Rating, rating_5based = R5(m.Rating), added = m.Added.ToString(), category_id = m.Cat,
                        container_extension = m.Ext, custom_sid = "", direct_source = "",
                    }));
                case "get_series":
                    return Results.Json(data.Series.Where(s => cat == null || s.Cat == cat).Select((s, i) => new
                    {
                        num = i + 1, name = s.Name, series_id = s.Id, cover = I("sr" + s.Id), plot = s.Plot, cast = s.Cast,
                        director = s.Director, genre = s.Genre, releaseDate = s.Released, last_modified = s.Modified.ToString(),
                        rating = s.Rating, rating_5based = R5(s.Rating), youtube_trailer = s.Trailer, category_id = s.Cat,
                    }));
                case "get_vod_info":
                    var m = FindMovie(Int("vod_id"));
                    if (m == null) return Results.Json(new { info = Array.Empty<object>(), movie_data = Array.Empty<object>() });
                    return Results.Json(new
                    {
                        info = new
                        {
                            name = m.Name, plot = m.Plot, cast = m.Cast, director = m.Director, age = m.Age,
                            episode_run_time = m.Runtime.ToString(), youtube_trailer = m.Trailer, releasedate = m.Released,
                            genre = m.Genre, rating = m.Rating, rating_5based = R5(m.Rating), movie_image = I("mv" + m.Id),
                            duration_secs = m.Runtime * 60, duration = TimeSpan.FromMinutes(m.Runtime).ToString(@"hh\:mm\:ss"),
                        },
                        movie_data = new
                        {
                            stream_id = m.Id, name = m.Name, added = m.Added.ToString(), category_id = m.Cat,
                            container_extension = m.Ext, custom_sid = "", direct_source = "",
                        },
                    });
                case "get_series_info":
                    var s = data.Series.FirstOrDefault(x => x.Id == Int("series_id"));
                    if (s == null) return Results.Json(new { seasons = Array.Empty<object>(), info = Array.Empty<object>(), episodes = Array.Empty<object>() });
                    return Results.Json(new
                    {
                        seasons = s.Seasons.Where(x => !x.Hidden).Select(x => new
                        {
                            season_number = x.Num, name = $"Season {x.Num}", cover = I($"ss{s.Id}-{x.Num}"),
                            episode_count = x.Eps.Length,
                        }),
                        info = new
                        {
                            name = s.Name, cover = I("sr" + s.Id), plot = s.Plot, cast = s.Cast, director = s.Director,
                            genre = s.Genre, releaseDate = s.Released, last_modified = s.Modified.ToString(), rating = s.Rating,
                            rating_5based = R5(s.Rating), youtube_trailer = s.Trailer, category_id = s.Cat,
                        },
                        episodes = s.Seasons.ToDictionary(x => x.Num.ToString(), x => x.Eps.Select(e => new
                        {
                            id = e.Id.ToString(), episode_num = e.Num, title = e.Title, container_extension = s.Ext,
                            season = x.Num,
                            info = new { movie_image = I("ep" + e.Id), duration_secs = Media.ClipSeconds, duration = $"00:00:{Media.ClipSeconds}" },
                        })),
                    });
                // Guide entries are built from the clock and the channel's title list, not taken
                // from a broadcast schedule as on a real panel.
                case "get_short_epg":
                {
                    var c = FindChannel(Int("stream_id"));
                    var limit = Int("limit") > 0 ? Int("limit") : 4;
                    var t = now.ToUnixTimeSeconds();
                    return Epg(c == null ? [] : Slots(t, t + 7 * 86400).Take(limit).Select(x => Listing(c, x, t)));
                }
                case "get_simple_data_table":
                {
                    var c = FindChannel(Int("stream_id"));
                    var t = now.ToUnixTimeSeconds();
                    var from = c?.Archive > 0 ? t - c.Archive * 86400L : t - t % 86400;
                    return Epg(c == null ? [] : Slots(from, t + 4 * 3600).Select(x => Listing(c, x, t)));
                }
                default: return Results.Json(Array.Empty<object>());
            }
        }
    }

    // The guide repeats in 3-hour blocks of 30, 60 and 90 minute programmes (starting :00, :30, +1:30); slot k picks title k.
    static readonly int[] Offsets = [0, 1800, 5400], Lengths = [1800, 3600, 5400];
    static IEnumerable<(long Start, long End, long K)> Slots(long from, long to)
    {
        for (var b = from - from % 10800; b < to; b += 10800)
            for (var j = 0; j < 3; j++)
            {
                long s = b + Offsets[j], e = s + Lengths[j];
                if (e > from && s < to) yield return (s, e, b / 10800 * 3 + j);
            }
    }

    static object Listing(Channel c, (long Start, long End, long K) x, long now)
    {
        var title = c.Guide[(int)((x.K + c.Id) % c.Guide.Length)];
        string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        string T(long u) => DateTimeOffset.FromUnixTimeSeconds(u).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        return new
        {
            id = x.K.ToString(), epg_id = c.Id.ToString(), title = B64(title), lang = "en", start = T(x.Start), end = T(x.End),
            description = B64($"{title} on {c.Name}, {T(x.Start)[11..16]}-{T(x.End)[11..16]} UTC."), channel_id = c.Epg,
            start_timestamp = x.Start.ToString(), stop_timestamp = x.End.ToString(),
            now_playing = x.Start <= now && now < x.End ? 1 : 0,
            has_archive = c.Archive > 0 && x.End <= now && x.Start >= now - c.Archive * 86400L ? 1 : 0,
        };
    }

    static IResult Epg(IEnumerable<object> listings) => Results.Json(new { epg_listings = listings });
    static IResult Cats(Cat[] cats) => Results.Json(cats.Select(c => new { category_id = c.Id, category_name = c.Name, parent_id = 0 }));
    static IResult Denied() => Results.Json(new { user_info = new { auth = 0 } }, statusCode: 401);
    static IResult Html(int status, string body) => Results.Content(
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>Activate device</title></head><body><h1>Activate device</h1>{body}</body></html>",
        "text/html; charset=utf-8", statusCode: status);
    static string Img(HttpRequest r, string name) => $"{r.Scheme}://{r.Host}/img/{name}.png";
    static string Mac(string m) => Uri.UnescapeDataString(m).Trim().ToUpperInvariant();
    static string Enc(string s) => WebUtility.HtmlEncode(s);
    static double R5(string rating) => Math.Round(double.Parse(rating, CultureInfo.InvariantCulture) / 2, 1);
    static string Mime(string? ext) => ext == "mkv" ? "video/x-matroska" : "video/mp4";
}
