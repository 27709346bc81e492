using Avalonia.Data.Converters;
using NorviLia.Model;
using NorviLia.Services;
using System;
using System.Collections;
using System.Globalization;

namespace NorviLia.Design;

/// <summary>Small reusable converters so the XAML can stay declarative.</summary>
public static class Conv
{
    /// <summary>
    /// Whitespace-only strings count as not empty.
    /// </summary>
    public static readonly IValueConverter NotEmpty =
        new FuncValueConverter<string, bool>(s => !string.IsNullOrEmpty(s));

    public static readonly IValueConverter IsEmpty =
        new FuncValueConverter<string, bool>(s => string.IsNullOrEmpty(s));

    public static readonly IValueConverter NotNull =
        new FuncValueConverter<object?, bool>(o => o is not null);

    public static readonly IValueConverter IsNull =
        new FuncValueConverter<object?, bool>(o => o is null);

    /// <summary>
    /// Only the first MoveNext is called, so at most one element is read and a lazy sequence is not
    /// walked through; a null collection counts as empty.
    /// </summary>
    public static readonly IValueConverter Any =
        new FuncValueConverter<IEnumerable?, bool>(e => e is not null && e.GetEnumerator().MoveNext());

    /// <summary>
    /// The exact opposite of Any, so the two can toggle one pair of elements; null counts as empty.
    /// </summary>
    public static readonly IValueConverter None =
        new FuncValueConverter<IEnumerable?, bool>(e => e is null || !e.GetEnumerator().MoveNext());

    /// <summary>Take the last five characters of the string. Shorter strings come back
    /// unchanged; null becomes empty.</summary>
    public static readonly IValueConverter DaySuffix =
        new FuncValueConverter<string?, string>(s =>
            s is { Length: >= 5 } ? s[^5..] : s ?? "");

    /// <summary>Convert a unix-seconds string to a local-timezone yyyy.MM.dd string.</summary>
    public static readonly IValueConverter UnixDate =
        new FuncValueConverter<string?, string>(s =>
        {
            // Float style with the invariant culture accepts "1.5e9" or "12.9" whatever the
            // machine locale is. Zero, negative or unparsable input gives blank.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double u) && u > 0)
            {
                // The cast drops the fraction: "12.9" becomes 12 seconds. Local time means the
                // same value can show different days on different machines.
                var dt = DateTimeOffset.FromUnixTimeSeconds((long)u).ToLocalTime();
                return dt.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture);
            }
            return "";
        });

    /// <summary>Format a positive rating with one decimal; blank otherwise.</summary>
    public static readonly IValueConverter Rating1 =
        new FuncValueConverter<double, string>(d => d > 0 ? d.ToString("0.0", CultureInfo.InvariantCulture) : "");

    /// <summary>Tell the media kinds apart.</summary>
    public static readonly IValueConverter IsLiveKind =
        new FuncValueConverter<MediaKind, bool>(k => k == MediaKind.Live);
    public static readonly IValueConverter IsMovieKind =
        new FuncValueConverter<MediaKind, bool>(k => k == MediaKind.Movie);
    public static readonly IValueConverter IsSeriesKind =
        new FuncValueConverter<MediaKind, bool>(k => k == MediaKind.Series);

    /// <summary>Bind to (Section) to show its title.</summary>
    public static readonly IValueConverter SectionTitle =
        new FuncValueConverter<Section, string>(s => s.Title());

    /// <summary>Convert the active Section into a Live/non-Live boolean.</summary>
    public static readonly IValueConverter IsLiveSection =
        new FuncValueConverter<Section, bool>(s => s == Section.Live);

    /// <summary>Section → search-field prompt text.</summary>
    public static readonly IValueConverter SearchPrompt =
        new FuncValueConverter<Section, string>(s => s switch
        {
            Section.Live   => "Search channels",
            Section.Movies => "Search movies",
            _              => "Search TV shows",
        });

    /// <summary>UpperCase the string; null becomes empty.</summary>
    public static readonly IValueConverter Uppercase =
        new FuncValueConverter<string?, string>(s =>
            (s ?? "").ToUpperInvariant());
}
