using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using NorviLia.Model;

namespace NorviLia.Views;

/// <summary>
/// A horizontal shelf of poster cards; a tapped poster opens its detail page.
/// </summary>
public class PosterRow : UserControl
{
    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new Avalonia.Thickness(0, 0, 0, 14) };
    private readonly TextBlock _empty = new() { Text = "Nothing here yet", Classes = { "dim" }, IsVisible = false };
    private readonly ProgressBar _spinner = new() { Classes = { "spinner" }, HorizontalAlignment = HorizontalAlignment.Left, IsVisible = false };

    public PosterRow()
    {
        Content = new Panel
        {
            Children =
            {
                new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = _row,
                },
                _empty,
                _spinner,
            },
        };
    }

    public void SetItems(List<MediaItem> items, bool loading)
    {
        _row.Children.Clear();
        foreach (var item in items)
        {
            _row.Children.Add(Cards.Poster(item, () => _ = App.Store.OpenDetailAsync(item)));
        }
        _spinner.IsVisible = loading && items.Count == 0;
        _empty.IsVisible = !loading && items.Count == 0;
    }
}
