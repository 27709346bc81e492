/*
 * Turns section and sort enums into display titles and icon keys through switch expressions, and
 * holds two fixed categories for favorites and recent items.
 */
using System.ComponentModel;
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using NorviLia.Model;
using NorviLia.Pages;

namespace NorviLia.Services;

public static class SectionExt
{
    /// <summary>
    /// Any section other than Live or Movies, including an undefined enum value, gets the TV Shows
    /// title and icon.
    /// </summary>
    public static string Title(this Section s) => s switch { Section.Live => "Live TV", Section.Movies => "Movies", _ => "TV Shows" };
    public static string Icon(this Section s) => s switch { Section.Live => "mdi-television", Section.Movies => "mdi-movie-open", _ => "mdi-view-sequential" };
}
public static class PseudoCategory
{
    /// <summary>
    /// Both categories are static readonly, so every use shares one instance.
    /// </summary>
    public static readonly Category Favorites = new("__fav__", "Favorites");
    public static readonly Category Recent = new("__recent__", "Recently Viewed");
}
public static class VodSortExt
{
    /// <summary>
    /// Any value not listed above falls to "Z-A".
    /// </summary>
    public static string Title(this VodSort s) => s switch
    {
        VodSort.Added => "Order by Added",
        VodSort.Number => "Order by Number",
        VodSort.Rating => "Order by Rating",
        VodSort.AZ => "A-Z",
        _ => "Z-A"
    };
}
