// Stand-in for Projektanker.Icons.Avalonia's provider registry (package not served): maps an
// icon value such as "mdi-star" to SVG path data through the registered providers.
namespace Projektanker.Icons.Avalonia;

public interface IIconProvider
{
    string Prefix { get; }
    string? GetIconPath(string value);
}

public sealed class IconProviderContainer
{
    private readonly List<IIconProvider> _providers = new();

    public IconProviderContainer Register<TProvider>() where TProvider : IIconProvider, new()
    {
        _providers.Add(new TProvider());
        return this;
    }

    public string? GetIconPath(string value) =>
        _providers.FirstOrDefault(p => value.StartsWith(p.Prefix + "-", StringComparison.Ordinal))?.GetIconPath(value);
}

public static class IconProvider
{
    public static IconProviderContainer Current { get; } = new();
}
