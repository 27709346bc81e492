/*
 * Defines the category record, an identifier paired with a display name.
 */
namespace NorviLia.Model
{
    public sealed record Category(string Id, string Name);
}
