/*
 * Stores a server address and credentials and builds every request address from them. A playlist
 * comes either from a full playlist link or from manual entry, and both paths drop the trailing
 * slash from the host, so the builders can always append "/…". Each builder returns null instead
 * of throwing when the result is not a valid absolute address.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace NorviLia.Model
{
    public sealed record Playlist(string Host, string Username, string Password)
    {
        public static Playlist? FromM3uUrl(string m3uUrl)
        {
            // Both credential keys must appear, or no playlist is produced.
            if (!m3uUrl.Contains("username=") || !m3uUrl.Contains("password=")) return null;
            if (!Uri.TryCreate(m3uUrl, UriKind.Absolute, out var u)) return null;
            // Keeps everything before the first '?' and removes "/get.php", so
            // "host/get.php?username=a&password=b" gives "host".
            var host = m3uUrl.Split('?')[0].Replace("/get.php", "");
            var q = HttpUtility.ParseQueryString(u.Query);
            // A credential key with no value becomes an empty string.
            return new Playlist(host.TrimEnd('/'), q["username"] ?? "", q["password"] ?? "");
        }

        public static Playlist Manual(string host, string user, string pass) =>
            new(host.TrimEnd('/'), user, pass);

        public Uri? PlayerApiUrl(string action, IDictionary<string, string>? extra = null)
        {
            // Credentials and action come first; extra pairs follow in enumeration order, with
            // both key and value escaped.
            var p = new List<string>
            {
                "username=" + Uri.EscapeDataString(Username),
                "password=" + Uri.EscapeDataString(Password),
                "action=" + Uri.EscapeDataString(action),
            };
            if (extra != null)
                foreach (var (k, v) in extra) p.Add(Uri.EscapeDataString(k) + "=" + Uri.EscapeDataString(v));
            return Uri.TryCreate(Host + "/player_api.php?" + string.Join("&", p), UriKind.Absolute, out var u) ? u : null;
        }

        public Uri? LoginUrl() =>
            Uri.TryCreate($"{Host}/player_api.php?username={Uri.EscapeDataString(Username)}&password={Uri.EscapeDataString(Password)}",
                          UriKind.Absolute, out var u) ? u : null;

        /// <summary>
        /// Path order is kind, user, password, then the id with its extension appended.
        /// </summary>
        public Uri? StreamUrl(string kind /*live|movie|series*/, string id, string ext)
        {
            var u = Uri.EscapeDataString(Username);
            var p = Uri.EscapeDataString(Password);
            return Uri.TryCreate($"{Host}/{kind}/{u}/{p}/{id}.{ext}", UriKind.Absolute, out var uu) ? uu : null;
        }

        // Xtream timeshift (catchup) URL
        public Uri? TimeshiftUrl(string streamId, string start /*YYYY-MM-DD:HH-MM*/, int durationMin)
        {
            var u = Uri.EscapeDataString(Username);
            var p = Uri.EscapeDataString(Password);
            // A zero or negative duration is raised to 1; start should follow
            // EpgProgram.TimeshiftStart.
            return Uri.TryCreate($"{Host}/timeshift/{u}/{p}/{Math.Max(1, durationMin)}/{start}/{streamId}.m3u8",
                                 UriKind.Absolute, out var uu) ? uu : null;
        }
    }
}
