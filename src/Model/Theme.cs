/*
 * Names a theme and the address it loads from.
 */
namespace NorviLia.Model
{
    public sealed record Theme(string Name, string Url);
}
