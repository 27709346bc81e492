/*
 * Shows one TextBox, styled with the alleto class and with a 16-pixel magnifier icon inset on its
 * left, as the control's whole content. Each change of the box's text is raised again as a plain
 * string, and null text reads as an empty string here and in both properties.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Projektanker.Icons.Avalonia;

namespace NorviLia.Views;

/// <summary>
/// A search box with a magnifier; Prompt is its watermark and TextChanged reports every edit.
/// </summary>
public class SearchField : UserControl
{
    private readonly TextBox _box = new() { Classes = { "alleto" } };

    public event Action<string>? TextChanged;

    public SearchField()
    {
        _box.InnerLeftContent = new Icon
        {
            Value = "mdi-magnify", FontSize = 16, Foreground = Cards.Res("TextDim"),
            Margin = new Avalonia.Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        _box.TextChanged += (_, _) => TextChanged?.Invoke(_box.Text ?? "");
        Content = _box;
    }

    public string Prompt { get => _box.Watermark ?? ""; set => _box.Watermark = value; }

    public string Text { get => _box.Text ?? ""; set => _box.Text = value; }
}
