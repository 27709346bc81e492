/*
 * Holds season and episode records; episodes without a title fall back to a label built from the
 * episode number.
 */
namespace NorviLia.Model
{
    public sealed record Season(int Id, string Name, string Cover);

    public sealed record Episode(string Id, string Title, int SeasonNum, int EpisodeNum,
                                 string ContainerExt, string Image)
    {
        /// <summary>
        /// Long label for lists.
        /// </summary>
        public string DisplayTitle => string.IsNullOrEmpty(Title) ? $"Episode {EpisodeNum}" : Title;
        /// <summary>
        /// Compact label, for example "E3" when no title is set.
        /// </summary>
        public string ShortTitle => string.IsNullOrEmpty(Title) ? $"E{EpisodeNum}" : Title;
    }
}
