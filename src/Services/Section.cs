/*
 * Names three sections: live, movies and series.
 */
namespace NorviLia.Services;

public enum Section
{
    Live,
    Movies,
    Series,
}
