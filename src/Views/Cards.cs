/*
 * Builds media card controls in code. A shared artwork block layers an optionally loaded image
 * over a themed placeholder. Poster, grid and episode cards wrap that block in buttons that run
 * the caller's callback on click. A five-star strip shows ratings, and brushes come from
 * application resources by key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AsyncImageLoader;
using NorviLia.Model;

namespace NorviLia.Views;

/// <summary>Card components for media shelves and grids.
/// Artwork loads via AsyncImageLoader with a styled ALLETO placeholder.</summary>
public static class Cards
{
    /// <summary>
    /// A missing key, no running application or a resource that is not a brush all give a
    /// transparent brush instead of null.
    /// </summary>
    public static IBrush Res(string key) => Application.Current?.FindResource(key) as IBrush ?? Brushes.Transparent;

    /// <summary>Poster artwork with placeholder fallback. Width/height 0 = stretch.</summary>
    public static Border Artwork(string? url, double w, double h, double radius, string placeholderIcon, bool fit = false)
    {
        // The icon size follows the height but is capped at 30, so a 46-high thumbnail gets 13.8
        // and a 200-high poster gets 30.
        var placeholder = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 6,
            Children =
            {
                new Projektanker.Icons.Avalonia.Icon { Value = placeholderIcon, FontSize = Math.Min(30, h * 0.3), Foreground = Res("Amber70") }
            }
        };
        // The label is added only for artwork at least 120 tall, so posters and grid cards show it
        // but episode thumbnails do not.
        if (h >= 120)
            placeholder.Children.Add(new TextBlock { Text = "ALLETO", FontSize = 10, Foreground = Res("Amber70"), HorizontalAlignment = HorizontalAlignment.Center });
        Panel inner = new()
        {
            Children = { placeholder }
        };
        // The image is added after the placeholder in the same Panel, so it draws over it. With a
        // null or empty URL, only the placeholder shows.
        if (!string.IsNullOrEmpty(url))
        {
            // With fit, the whole image stays visible. The default fills the box and crops the
            // overflow, which the border's ClipToBounds trims.
            var img = new Image { Stretch = fit ? Stretch.Uniform : Stretch.UniformToFill };
            ImageLoader.SetSource(img, url);
            inner.Children.Add(img);
        }
        var b = new Border { Background = Res("Panel"), CornerRadius = new CornerRadius(radius), ClipToBounds = true, Child = inner };
        // A zero size leaves that dimension unset so the border stretches to its container, as
        // GridCard does for width.
        if (w > 0) b.Width = w;
        if (h > 0) b.Height = h;
        return b;
    }

    /// <summary>150x200 poster card. Opens item on tap.</summary>
    public static Button Poster(MediaItem item, Action onTap)
    {
        var stack = new StackPanel
        {
            Width = 150, Spacing = 8,
            Children =
            {
                Artwork(item.Icon, 150, 200, 12, "mdi-movie-open-outline"),
                new TextBlock { Text = item.Name, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, Width = 150 }
            }
        };
        var btn = new Button { Content = stack, Classes = { "plain" } };
        btn.Click += (_, _) => onTap();
        ToolTip.SetTip(btn, item.Name);
        return btn;
    }

    /// <summary>Grid card: poster with favorite star badge.</summary>
    public static Button GridCard(MediaItem item, bool favorite, Action onTap)
    {
        var poster = Artwork(item.Icon, 0, 200, 10, "mdi-movie-open-outline");
        var cover = new Panel { Children = { poster } };
        if (favorite)
            cover.Children.Add(new Border
            {
                Background = Res("Black55"), CornerRadius = new CornerRadius(12), Padding = new Thickness(5), Margin = new Thickness(5),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Child = new Projektanker.Icons.Avalonia.Icon { Value = "mdi-star", FontSize = 12, Foreground = Res("Amber") }
            });

        var stack = new StackPanel
        {
            Width = 160, Spacing = 8,
            Children =
            {
                cover,
                new TextBlock { Text = item.Name, FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis }
            }
        };
        var btn = new Button { Content = stack, Classes = { "plain" }, VerticalAlignment = VerticalAlignment.Top };
        btn.Click += (_, _) => onTap();
        ToolTip.SetTip(btn, item.Name);
        return btn;
    }

    /// <summary>Episode card: thumbnail, title and a playing marker.</summary>
    public static Button EpisodeCard(Episode ep, bool playing, Action onTap)
    {
        var text = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center, Spacing = 2,
            Children =
            {
                new TextBlock { Text = ep.DisplayTitle, FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis }
            }
        };
        if (playing) text.Children.Add(new TextBlock { Text = "playing", FontSize = 10, Foreground = Res("Amber") });

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
        // The background is replaced after creation, so thumbnails use Ink instead of the Panel
        // brush that Artwork sets.
        var thumb = Artwork(ep.Image, 74, 46, 8, "mdi-play-box-outline"); thumb.Background = Res("Ink");
        grid.Children.Add(thumb);
        Grid.SetColumn(text, 1); grid.Children.Add(text);

        // Cards that are not playing keep a transparent border of the same thickness, so the card
        // size does not shift when the playing state changes.
        var card = new Border
        {
            Background = playing ? Res("Panel") : Res("Panel60"), CornerRadius = new CornerRadius(10), Padding = new Thickness(8), Width = 230,
            BorderThickness = new Thickness(1.5), BorderBrush = playing ? Res("Amber") : Brushes.Transparent, Child = grid,
            Classes = { "epcard" }
        };
        var btn = new Button { Content = card, Classes = { "plain" }, VerticalAlignment = VerticalAlignment.Top };
        btn.Click += (_, _) => onTap();
        return btn;
    }

    public static StackPanel Stars(double rating)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        for (int i = 0; i < 5; i++)
        {
            // Star i compares the rating minus i against the thresholds: 0.75 or more gives a full
            // star, 0.25 or more a half star, otherwise an outline. For 3.4 this gives three full
            // stars, a half star (0.4) and an outline (-0.6).
            double f = rating - i;
            string icon = f >= 0.75 ? "mdi-star" : f >= 0.25 ? "mdi-star-half-full" : "mdi-star-outline";
            p.Children.Add(new Projektanker.Icons.Avalonia.Icon { Value = icon, FontSize = 14, Foreground = Res("Amber") });
        }
        return p;
    }
}
