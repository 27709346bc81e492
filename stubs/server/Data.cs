// Stand-in for the device service and the Xtream-style provider panel: shape of data.json (accounts, catalogue, guide titles, themes, languages).
using System.Text.Json;

record StandInData(int TrialDays, Account[] Accounts, Cat[] LiveCategories, Cat[] VodCategories, Cat[] SeriesCategories,
    Channel[] Channels, Movie[] Movies, Show[] Series, Theme[] Themes, Lang[] Languages)
{
    public static StandInData Load(string path) =>
        JsonSerializer.Deserialize<StandInData>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })
        ?? throw new InvalidDataException("empty data file " + path);
}

record Account(string Username, string Password, int? ExpDays);
record Cat(string Id, string Name);
// Archive = catch-up days (0 = none); Guide = programme titles the EPG cycles through.
record Channel(int Id, string Name, string Cat, string Epg, int Archive, long Added, string[] Guide);
record Movie(int Id, string Name, string Cat, string Ext, string Rating, long Added, string Released, string Genre,
    string Director, string Cast, string Plot, string Age, int Runtime, string Trailer);
record Show(int Id, string Name, string Cat, string Ext, string Rating, long Modified, string Released, string Genre,
    string Director, string Cast, string Plot, string Trailer, Season[] Seasons);
// Hidden = the season has episodes but is left out of "seasons" (clients synthesise it).
record Season(int Num, bool Hidden, Episode[] Eps);
record Episode(int Id, int Num, string Title);
record Theme(string Name, string Image);
record Lang(string Code, string Name, Dictionary<string, string> Words);
