// Stand-in for Projektanker.Icons.Avalonia.MaterialDesign (package not served): "mdi-x-y" names
// map to MaterialIconKind "XY" of the served Material.Icons package, which holds the path data.
using Material.Icons;

namespace Projektanker.Icons.Avalonia.MaterialDesign;

public sealed class MaterialDesignIconProvider : IIconProvider
{
    public string Prefix => "mdi";

    public string? GetIconPath(string value)
    {
        var name = string.Concat(value[(Prefix.Length + 1)..].Split('-')
            .Where(p => p.Length > 0).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
        return Enum.TryParse<MaterialIconKind>(name, out var kind) ? MaterialIconDataProvider.GetData(kind) : null;
    }
}
