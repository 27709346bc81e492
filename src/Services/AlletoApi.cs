/*
 * Talks to two kinds of HTTP endpoints: a registration service under Endpoints.ApiBase with the
 * device id in the path, and a playlist provider's player API whose URLs the given Playlist
 * builds. Every GET goes through GetJsonAsync, which shares one HttpClient and turns any network
 * or parse failure into null. Each public method then reads the result through Str, Int and Dbl,
 * so missing or mistyped fields become "", 0 or a chosen default instead of exceptions. Most
 * methods answer a failure with an empty list or object rather than throwing. DeviceId is created
 * on first read and persisted, so every later URL carries the same id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NorviLia.Model;

namespace NorviLia.Services;

/// <summary>
/// Client for ALLETO's registration API and the Xtream Codes panel endpoints.
/// </summary>
public static class AlletoApi
{
    /// <summary>
    /// One client serves every request so connections are pooled; a request slower than the 20
    /// second timeout throws, which GetJsonAsync catches and turns into null.
    /// </summary>
    private static readonly HttpClient Http;

    static AlletoApi()
    {
        // Recycling pooled connections every five minutes lets long-running sessions pick up DNS
        // changes; All decompression accepts gzip, deflate and brotli bodies.
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        };
        Http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        // Default headers apply to every GET and POST made through Http, so none of the callers
        // set them again.
        Http.DefaultRequestHeaders.Add("Accept", "application/json");
        Http.DefaultRequestHeaders.Add("User-Agent", "ALLETO/1.0 (Windows)");
    }

    /// <summary>
    /// Device identifier: a random 6-byte MAC-style id, generated once and kept in preferences.
    /// </summary>
    public static string DeviceId
    {
        get
        {
            var existing = Prefs.GetString("alleto.device.mac");
            // An empty stored value counts as absent and is replaced by a newly generated id.
            if (!string.IsNullOrEmpty(existing)) return existing;
            var bytes = RandomNumberGenerator.GetBytes(6);
            // Each byte becomes two upper-case hex digits joined by colons, e.g. byte 10 gives
            // "0A", for 17 characters in all.
            var mac = string.Join(":", bytes.Select(b => b.ToString("X2")));
            // Persisting before returning makes every later read, and so every later URL, reuse
            // this id.
            Prefs.Set("alleto.device.mac", mac);
            return mac;
        }
    }

    /// <summary>What ALLETO says about this device: registered?, playlist, trial state, languages.</summary>
    public static async Task<DeviceStatus> GetDeviceStatusAsync()
    {
        var s = new DeviceStatus();
        var j = await GetJsonAsync($"{Endpoints.ApiBase}/playlist_information/{DeviceId}/{Endpoints.Platform}");
        // A failed request or a non-object reply yields the defaults: Registered false, Playlist
        // null, IsTrial 1, no languages.
        if (j is not { ValueKind: JsonValueKind.Object } root) return s;

        // Only a JSON true counts; a string "true" or the number 1 leaves Registered false.
        s.Registered = root.TryGetProperty("mac_registered", out var reg) && reg.ValueKind == JsonValueKind.True;
        // Str turns a number or a string into text, so 0 and "0" both give 0; a missing or
        // non-numeric value gives 1.
        s.IsTrial = int.TryParse(Str(root, "is_trial"), out var t) ? t : 1;
        s.ExpireDate = Str(root, "expire_date");
        if (root.TryGetProperty("urls", out var urls) && urls.ValueKind == JsonValueKind.Array)
        {
            // Only the first URL is used; for an empty array FirstOrDefault yields an Undefined
            // element, which the string check skips.
            var first = urls.EnumerateArray().FirstOrDefault();
            if (first.ValueKind == JsonValueKind.String)
                s.Playlist = Playlist.FromM3uUrl(first.GetString() ?? "");
        }
        if (root.TryGetProperty("languages", out var langs) && langs.ValueKind == JsonValueKind.Array)
        {
            foreach (var l in langs.EnumerateArray())
            {
                // A fresh dictionary per language; non-string word values are dropped and a
                // repeated key keeps the last value.
                var words = new Dictionary<string, string>();
                if (l.TryGetProperty("words", out var w) && w.ValueKind == JsonValueKind.Object)
                    foreach (var kv in w.EnumerateObject())
                        if (kv.Value.ValueKind == JsonValueKind.String)
                            words[kv.Name] = kv.Value.GetString() ?? "";
                var code = Str(l, "code");
                // Entries without a code are skipped, so Languages can be shorter than the server
                // array.
                if (!string.IsNullOrEmpty(code))
                    s.Languages.Add(new Language(code, Str(l, "name"), words));
            }
        }
        return s;
    }

    /// <summary>
    /// Provider expiry (user_info.exp_date timestamp) from the login endpoint;
    /// 0 when empty or "null" (unlimited). null on network or parse problems.
    /// </summary>
    public static async Task<long?> PlaylistExpiryAsync(Playlist p)
    {
        var url = p.LoginUrl();
        if (url is null) return null;
        var j = await GetJsonAsync(url.ToString());
        // A missing user_info returns null, which callers can tell apart from 0 meaning unlimited.
        if (j is not { ValueKind: JsonValueKind.Object } root
            || !root.TryGetProperty("user_info", out var ui) || ui.ValueKind != JsonValueKind.Object) return null;
        var exp = Str(ui, "exp_date");
        // A number 12345 or text "12345" gives 12345; JSON null or a missing field gives "" and so
        // 0, as does the text "null"; "abc" gives null.
        return string.IsNullOrEmpty(exp) || exp == "null"
            ? 0
            : long.TryParse(exp, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ts) ? ts : null;
    }

    /// <summary>
    /// App themes (get_app_setting/{mac}/{os}): {name,url} each,
    /// in the server's order; empty on error.
    /// </summary>
    public static async Task<List<Theme>> GetThemesAsync()
    {
        var list = new List<Theme>();
        var j = await GetJsonAsync($"{Endpoints.ApiBase}/get_app_setting/{DeviceId}/{Endpoints.Platform}");
        if (j is not { ValueKind: JsonValueKind.Object } root
            || !root.TryGetProperty("themes", out var themes) || themes.ValueKind != JsonValueKind.Array) return list;
        foreach (var t in themes.EnumerateArray())
        {
            var n = Str(t, "name");
            // Themes without a name are skipped; the url may be "".
            if (!string.IsNullOrEmpty(n)) list.Add(new Theme(n, Str(t, "url")));
        }
        return list;
    }

    /// <summary>Categories (get_live_categories / get_vod_categories / get_series_categories).</summary>
    public static Task<List<Category>> LiveCategoriesAsync(Playlist p) => CategoriesAsync(p, "get_live_categories");
    public static Task<List<Category>> VodCategoriesAsync(Playlist p) => CategoriesAsync(p, "get_vod_categories");
    public static Task<List<Category>> SeriesCategoriesAsync(Playlist p) => CategoriesAsync(p, "get_series_categories");

    /// <summary>Live channels, optionally filtered by category (get_live_streams).</summary>
    public static async Task<List<MediaItem>> LiveStreamsAsync(Playlist p, string? category = null)
    {
        // A null category sends no category_id; an empty string would still be sent as a
        // parameter.
        var arr = await ArrayAsync(p, "get_live_streams", category);
        // Live items always get "ts"; TvArchive needs the text "1", which a string "1", the number
        // 1 and true all produce, and ArchiveDays falls back to 2.
        return arr.Select(r => new MediaItem
        {
            Id = Str(r, "stream_id"),
            Name = Str(r, "name"),
            Kind = MediaKind.Live,
            CategoryId = Str(r, "category_id"),
            ContainerExt = "ts",
            Icon = Str(r, "stream_icon"),
            Num = Int(Str(r, "num"), 0),
            EpgChannelId = Str(r, "epg_channel_id"),
            TvArchive = Str(r, "tv_archive") == "1",
            ArchiveDays = Int(Str(r, "tv_archive_duration"), 2),
        }).ToList();
    }

    /// <summary>VOD movies (get_vod_streams).</summary>
    public static async Task<List<MediaItem>> VodStreamsAsync(Playlist p, string? category = null)
    {
        var arr = await ArrayAsync(p, "get_vod_streams", category);
        return arr.Select(r =>
        {
            // An empty or missing extension falls back to "mp4".
            var ext = Str(r, "container_extension");
            return new MediaItem
            {
                Id = Str(r, "stream_id"),
                Name = Str(r, "name"),
                Kind = MediaKind.Movie,
                CategoryId = Str(r, "category_id"),
                ContainerExt = string.IsNullOrEmpty(ext) ? "mp4" : ext,
                Icon = Str(r, "stream_icon"),
                Num = Int(Str(r, "num"), 0),
                Added = Str(r, "added"),
                Rating5 = Dbl(Str(r, "rating_5based")),
            };
        }).ToList();
    }

    /// <summary>TV series (get_series).</summary>
    public static async Task<List<MediaItem>> SeriesAsync(Playlist p, string? category = null)
    {
        var arr = await ArrayAsync(p, "get_series", category);
        // Id and SeriesId both come from series_id; the cover is the icon and last_modified fills
        // Added.
        return arr.Select(r => new MediaItem
        {
            Id = Str(r, "series_id"),
            Name = Str(r, "name"),
            Kind = MediaKind.Series,
            CategoryId = Str(r, "category_id"),
            ContainerExt = "mp4",
            Icon = Str(r, "cover"),
            Num = Int(Str(r, "num"), 0),
            SeriesId = Str(r, "series_id"),
            Plot = Str(r, "plot"),
            Cast = Str(r, "cast"),
            Director = Str(r, "director"),
            Genre = Str(r, "genre"),
            ReleaseDate = Str(r, "releaseDate"),
            Rating5 = Dbl(Str(r, "rating_5based")),
            Trailer = Str(r, "youtube_trailer"),
            Added = Str(r, "last_modified"),
        }).ToList();
    }

    /// <summary>Movie detail (get_vod_info → info{}); empty fields on error.</summary>
    public static async Task<VodInfo> VodInfoAsync(Playlist p, string vodId)
    {
        var o = new VodInfo();
        var url = p.PlayerApiUrl("get_vod_info", new Dictionary<string, string> { ["vod_id"] = vodId });
        if (url is null) return o;
        var j = await GetJsonAsync(url.ToString());
        // Without an info object the VodInfo is returned exactly as constructed.
        if (j is not { ValueKind: JsonValueKind.Object } root
            || !root.TryGetProperty("info", out var info) || info.ValueKind != JsonValueKind.Object) return o;

        o.Plot = Str(info, "plot");
        o.Cast = Str(info, "cast");
        o.Director = Str(info, "director");
        o.Age = Str(info, "age");
        o.Runtime = Str(info, "episode_run_time");
        o.Trailer = Str(info, "youtube_trailer");
        o.ReleaseDate = Str(info, "releasedate");
        return o;
    }

    /// <summary>
    /// Series detail (get_series_info): SeriesInfo.Seasons sorted
    /// ascending by season number; SeriesInfo.Episodes grouped by season number
    /// then episode number.
    /// </summary>
    public static async Task<SeriesInfo> SeriesInfoAsync(Playlist p, string seriesId)
    {
        var url = p.PlayerApiUrl("get_series_info", new Dictionary<string, string> { ["series_id"] = seriesId });
        // Returned when the URL cannot be built or the reply is not an object.
        var empty = new SeriesInfo("", new List<Season>(), new List<Episode>());
        if (url is null) return empty;
        var j = await GetJsonAsync(url.ToString());
        if (j is not { ValueKind: JsonValueKind.Object } root) return empty;

        // The trailer is "" when info is missing or not an object.
        var trailer = root.TryGetProperty("info", out var info) && info.ValueKind == JsonValueKind.Object
            ? Str(info, "youtube_trailer") : "";

        var seasons = new List<Season>();
        if (root.TryGetProperty("seasons", out var se) && se.ValueKind == JsonValueKind.Array)
            foreach (var sv in se.EnumerateArray())
            {
                var n = Str(sv, "season_number");
                var name = Str(sv, "name");
                // A season with number "3" and no name is called "Season 3"; a missing number
                // becomes Id 0.
                seasons.Add(new Season(Int(n, 0), string.IsNullOrEmpty(name) ? $"Season {n}" : name, Str(sv, "cover")));
            }

        var eps = new List<Episode>();
        if (root.TryGetProperty("episodes", out var epsRoot))
        {
            // PHP empty arrays serialise as [] → enumerate both array and object forms.
            IEnumerable<(string Key, JsonElement Val)> groups = epsRoot.ValueKind switch
            {
                JsonValueKind.Object => epsRoot.EnumerateObject().Select(x => (x.Name, x.Value)),
                JsonValueKind.Array => epsRoot.EnumerateArray().Select((x, i) => ((i + 1).ToString(), x)),
                _ => Enumerable.Empty<(string, JsonElement)>(),
            };
            // In object form the key is the server's season key, e.g. "2"; in array form it is the
            // 1-based position.
            foreach (var (key, val) in groups)
            {
                // Non-array groups are skipped before the synthesis step, so their keys never
                // create a season.
                if (val.ValueKind != JsonValueKind.Array) continue;
                foreach (var er in val.EnumerateArray())
                {
                    // info is optional; without it the episode image is "".
                    var epInfo = er.TryGetProperty("info", out var ei) && ei.ValueKind == JsonValueKind.Object ? ei : (JsonElement?)null;
                    var ext = Str(er, "container_extension");
                    eps.Add(new Episode(
                        Str(er, "id"),
                        Str(er, "title"),
                        Int(Str(er, "season"), Int(key, 0)),
                        Int(Str(er, "episode_num"), 0),
                        string.IsNullOrEmpty(ext) ? "mp4" : ext,
                        epInfo is not null ? Str(epInfo.Value, "movie_image") : ""));
                }
                // Seasons included in episodes but missing from seasons[] → synthesise.
                if (int.TryParse(key, out var n) && seasons.All(s => s.Id != n))
                    seasons.Add(new Season(n, $"Season {n}", ""));
            }
        }
        // Sorting after synthesis puts added seasons in order too.
        seasons.Sort((a, b) => a.Id.CompareTo(b.Id));
        // OrderBy is stable, so episodes with equal season and episode numbers keep server order.
        eps = eps.OrderBy(e => e.SeasonNum).ThenBy(e => e.EpisodeNum).ToList();
        return new SeriesInfo(trailer, seasons, eps);
    }

    /// <summary>Short EPG: current + next programmes (get_short_epg).</summary>
    public static Task<List<EpgProgram>> ShortEpgAsync(Playlist p, string streamId) =>
        EpgAsync(p, "get_short_epg", new Dictionary<string, string> { ["stream_id"] = streamId, ["limit"] = "4" });

    /// <summary>Full-day EPG (get_simple_data_table).</summary>
    public static Task<List<EpgProgram>> FullEpgAsync(Playlist p, string streamId) =>
        EpgAsync(p, "get_simple_data_table", new Dictionary<string, string> { ["stream_id"] = streamId });

    private static async Task<List<EpgProgram>> EpgAsync(Playlist p, string action, Dictionary<string, string> extra)
    {
        var list = new List<EpgProgram>();
        var url = p.PlayerApiUrl(action, extra);
        if (url is null) return list;
        var j = await GetJsonAsync(url.ToString());
        if (j is not { ValueKind: JsonValueKind.Object } root
            || !root.TryGetProperty("epg_listings", out var listings) || listings.ValueKind != JsonValueKind.Array) return list;
        foreach (var l in listings.EnumerateArray())
        {
            var stop = Str(l, "end");
            // "end" is preferred; "stop" is read only when "end" is empty or missing.
            if (string.IsNullOrEmpty(stop)) stop = Str(l, "stop");
            list.Add(new EpgProgram(
                Str(l, "id") + Str(l, "start"),
                B64(Str(l, "title")),
                B64(Str(l, "description")),
                Str(l, "start"),
                stop,
                Dbl(Str(l, "start_timestamp")),
                Dbl(Str(l, "stop_timestamp"))));
        }
        return list;
    }

    /// <summary>Base64 decode (EPG title/description); on error the raw string unchanged.</summary>
    public static string B64(string s)
    {
        // null and "" are returned as they are.
        if (string.IsNullOrEmpty(s)) return s;
        // Invalid Base64 throws and the catch returns the raw text; invalid UTF-8 bytes are
        // replaced rather than throwing.
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
        catch { return s; }
    }

    private static async Task<List<Category>> CategoriesAsync(Playlist p, string action)
    {
        var arr = await ArrayAsync(p, action, null);
        // Entries lacking fields still produce a Category with "" values.
        return arr.Select(r => new Category(Str(r, "category_id"), Str(r, "category_name"))).ToList();
    }

    private static async Task<List<JsonElement>> ArrayAsync(Playlist p, string action, string? category)
    {
        var extra = new Dictionary<string, string>();
        if (category is not null) extra["category_id"] = category;
        var url = p.PlayerApiUrl(action, extra);
        if (url is null) return new List<JsonElement>();
        var j = await GetJsonAsync(url.ToString());
        // An object reply, such as an error body, or a failed request both give an empty list.
        return j is { ValueKind: JsonValueKind.Array } ? j.Value.EnumerateArray().ToList() : new List<JsonElement>();
    }

    // ---------- JSON helpers ----------

    /// <summary>GET + JSON parse. On network/parse errors: null.
    /// Clone() so that the element outlives the JsonDocument.</summary>
    public static async Task<JsonElement?> GetJsonAsync(string url)
    {
        try
        {
            // The status code is not checked: a JSON error body is returned as data, while a
            // non-JSON body fails to parse and yields null.
            using var resp = await Http.GetAsync(url);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsByteArrayAsync());
            // The clone keeps the element usable after the using block disposes the JsonDocument.
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }

    /// <summary>POST with a JSON body; returns the parsed response or null.</summary>
    public static async Task<JsonElement?> PostJsonAsync(string url, object body)
    {
        try
        {
            // The body is serialised with default JsonSerializer options, so property names are
            // written as declared.
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsByteArrayAsync());
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }

    /// <summary>String property; numbers/bools converted to text; missing/null → "".</summary>
    public static string Str(JsonElement o, string key)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out var v)) return "";
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.TryGetInt64(out var l) ? l.ToString(CultureInfo.InvariantCulture) : v.GetDouble().ToString(CultureInfo.InvariantCulture),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            _ => "",
        };
    }

    /// <summary>
    /// Integer parsing is tried first, then a double truncated toward zero: "4.7" gives 4, "-2.5"
    /// gives -2, "" or "abc" gives the fallback.
    /// </summary>
    private static int Int(string s, int fallback = 0) =>
        int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i
        : double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (int)d : fallback;

    /// <summary>
    /// Unparsable or empty text gives 0, so a missing rating reads as 0.
    /// </summary>
    private static double Dbl(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>One ALLETO language: Code (e.g. en_US), Name (English) and the UI strings.</summary>
    public sealed record Language(string Code, string Name, Dictionary<string, string> Words);

    /// <summary>Result of the device registration/status lookup.</summary>
    public sealed class DeviceStatus
    {
        /// <summary>ALLETO confirms the device exists (MAC recognised).</summary>
        public bool Registered;
        /// <summary>The playlist registered for it (urls[0]), null = not registered yet.</summary>
        public Playlist? Playlist;
        /// <summary>is_trial as reported by the server; 1 when missing.</summary>
        public int IsTrial = 1;
        /// <summary>
        /// Raw expire_date text, "" when missing; it is not parsed here.
        /// </summary>
        public string ExpireDate = "";
        /// <summary>
        /// Filled in server order with only the languages that have a code.
        /// </summary>
        public List<Language> Languages = new();
    }

    /// <summary>
    /// Series detail: trailer video (info.youtube_trailer) + seasons +
    /// episodes; synthesises an entry per season in the episodes listing that
    /// is missing from seasons[].
    /// </summary>
    public sealed record SeriesInfo(string Trailer, List<Season> Seasons, List<Episode> Episodes);
}
