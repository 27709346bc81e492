/*
 * Names the three kinds of media: live, movie and series.
 */
namespace NorviLia.Model;

public enum MediaKind
{
    Live,
    Movie,
    Series,
}
