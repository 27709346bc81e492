// Stand-in for Projektanker.Icons.Avalonia's Icon control (package not served): draws the
// path data that the registered icon provider returns for Value, sized by FontSize and
// filled with Foreground.
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/projektanker/icons.avalonia", "Projektanker.Icons.Avalonia")]

namespace Projektanker.Icons.Avalonia;

public class Icon : TemplatedControl
{
    public static readonly StyledProperty<string?> ValueProperty =
        AvaloniaProperty.Register<Icon, string?>(nameof(Value));

    static Icon()
    {
        AffectsRender<Icon>(ValueProperty, ForegroundProperty);
        AffectsMeasure<Icon>(ValueProperty, FontSizeProperty);
    }

    public string? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    private Geometry? _geometry;
    private string? _geometryFor;

    private Geometry? Geometry
    {
        get
        {
            if (_geometryFor != Value)
            {
                _geometryFor = Value;
                var data = Value is null ? null : IconProvider.Current.GetIconPath(Value);
                _geometry = string.IsNullOrEmpty(data) ? null : StreamGeometry.Parse(data);
            }
            return _geometry;
        }
    }

    protected override Size MeasureOverride(Size availableSize) => new(FontSize, FontSize);

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (Geometry is not { } g) return;
        // Material paths are drawn on a 24x24 canvas; the glyph is FontSize square and centred.
        var scale = FontSize / 24.0;
        var x = (Bounds.Width - FontSize) / 2;
        var y = (Bounds.Height - FontSize) / 2;
        using (context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(x, y)))
            context.DrawGeometry(Foreground, null, g);
    }
}
