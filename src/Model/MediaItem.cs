/*
 * Describes one playable entry for the live, movie or series kinds. Identity fields are set only
 * at creation, while the live, movie and series detail fields stay settable after construction.
 */
using System.Globalization;

namespace NorviLia.Model
{
    /// <summary>
    /// One shape serves every kind, so fields that do not apply to an entry keep their defaults.
    /// </summary>
    public sealed class MediaItem
    {
        public MediaKind Kind { get; init; }
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string CategoryId { get; init; } = "";
        /// <summary>
        /// Defaults to "ts" when no extension is supplied.
        /// </summary>
        public string ContainerExt { get; init; } = "ts";
        public string Icon { get; init; } = "";

        // live specifics
        public string EpgChannelId { get; set; } = "";
        /// <summary>
        /// Starts at two unless overwritten.
        /// </summary>
        public int ArchiveDays { get; set; } = 2;
        public int Num { get; set; }
        public bool TvArchive { get; set; }

        // vod
        public string Added { get; set; } = "";
        /// <summary>
        /// Parsed with the invariant culture so decimal separators do not depend on locale; an
        /// empty or unparsable value yields 0.
        /// </summary>
        public double AddedTs => double.TryParse(Added, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        public string Plot { get; set; } = "";
        public string Cast { get; set; } = "";
        public string Director { get; set; } = "";
        public string Genre { get; set; } = "";
        public string ReleaseDate { get; set; } = "";
        public double Rating5 { get; set; }
        public string Trailer { get; set; } = "";

        // series
        public string SeriesId { get; set; } = "";
    }
}
