/*
 * Draws Values as a line stretched across the control's full width and height, with the lowest
 * value at the bottom and the highest at the top; it redraws when Values or Stroke change.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Fieldbench.App.Controls;

/// <summary>A small line of recent values, scaled to their own min and max.</summary>
public class Sparkline : Control
{
    public static readonly StyledProperty<IReadOnlyList<double>?> ValuesProperty =
        AvaloniaProperty.Register<Sparkline, IReadOnlyList<double>?>(nameof(Values));

    public static readonly StyledProperty<IBrush?> StrokeProperty =
        AvaloniaProperty.Register<Sparkline, IBrush?>(nameof(Stroke));

    static Sparkline() => AffectsRender<Sparkline>(ValuesProperty, StrokeProperty);

    public IReadOnlyList<double>? Values
    {
        get => GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public IBrush? Stroke
    {
        get => GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        // With fewer than two values or no stroke, nothing is drawn.
        var values = Values?.ToArray();
        if (values == null || values.Length < 2 || Stroke == null) return;
        double min = values.Min(), max = values.Max(), span = max - min;
        var pen = new Pen(Stroke, 1.2);
        // Point i sits at i/(count-1) of the width, and a flat series (span 0) runs along the
        // middle. For values 2, 4, 3 in a 100×20 control, x is 0, 50, 100 and y is 20, 0, 10.
        Point At(int i) => new(i * Bounds.Width / (values.Length - 1),
            span == 0 ? Bounds.Height / 2 : Bounds.Height - (values[i] - min) / span * Bounds.Height);
        for (var i = 1; i < values.Length; i++)
            context.DrawLine(pen, At(i - 1), At(i));
    }
}
