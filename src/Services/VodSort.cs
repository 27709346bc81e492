/*
 * Five sort orders: Added, Number, Rating, AZ and ZA.
 */
namespace NorviLia.Services;

public enum VodSort
{
    Added,
    Number,
    Rating,
    AZ,
    ZA,
}
