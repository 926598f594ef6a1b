/*
 * Draws a time chart of a ChartPanelViewModel's channels. Scale finds one time window and one
 * value range across every channel's in-window samples. ToPoint maps a sample into the plot area
 * inside fixed margins. Render draws axes, labels, lines and markers, and OnPointerPressed reuses
 * the same mapping to find the marker under the pointer. Render reruns when Chart or Revision
 * changes, so bumping Revision redraws after samples change inside the same chart.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Fieldbench.App.ViewModels;
using Fieldbench.Core.Lenses;

namespace Fieldbench.App.Controls;

/// <summary>
/// Plots each chart channel's samples inside the chart's window as a line with a marker at each
/// sample; clicking a marker hands on the frame the sample came from.
/// </summary>
public class FieldChart : Control
{
    /// <summary>
    /// Plot-area margins in pixels: the left one leaves room for the value labels, the bottom one
    /// for the time labels.
    /// </summary>
    private const double Left = 48, Bottom = 18, Top = 6, Right = 8;

    public static readonly StyledProperty<ChartPanelViewModel?> ChartProperty =
        AvaloniaProperty.Register<FieldChart, ChartPanelViewModel?>(nameof(Chart));

    public static readonly StyledProperty<int> RevisionProperty =
        AvaloniaProperty.Register<FieldChart, int>(nameof(Revision));

    static FieldChart() => AffectsRender<FieldChart>(ChartProperty, RevisionProperty);

    public ChartPanelViewModel? Chart
    {
        get => GetValue(ChartProperty);
        set => SetValue(ChartProperty, value);
    }

    public int Revision
    {
        get => GetValue(RevisionProperty);
        set => SetValue(RevisionProperty, value);
    }

    public event Action<Frame>? MarkerClicked;

    /// <summary>
    /// Returns null when there is no chart or no sample in the window, so only the axes are drawn
    /// and clicks are ignored. A flat series is widened by one on each side: all values 5 gives min
    /// 4 and max 6, which keeps the divisor in ToPoint from being zero.
    /// </summary>
    private (DateTime From, DateTime To, double Min, double Max)? Scale()
    {
        var chart = Chart;
        if (chart == null) return null;
        var (from, to) = chart.Range();
        var values = chart.Channels.SelectMany(chart.InWindow).Select(s => s.Value).ToList();
        if (values.Count == 0) return null;
        double min = values.Min(), max = values.Max();
        if (max - min < 1e-9) { min -= 1; max += 1; }
        return (from, to, min, max);
    }

    private Point ToPoint(ChartSample s, (DateTime From, DateTime To, double Min, double Max) k)
    {
        // The span is floored at one millisecond so a zero-length window does not divide by zero.
        var span = Math.Max((k.To - k.From).TotalMilliseconds, 1);
        var x = Left + (s.Time - k.From).TotalMilliseconds / span * (Bounds.Width - Left - Right);
        // The y value is inverted so Max maps to Top: with height 124 the plot is 100 pixels tall,
        // and a value halfway between min and max lands at y 56.
        var y = Top + (k.Max - s.Value) / (k.Max - k.Min) * (Bounds.Height - Top - Bottom);
        return new Point(x, y);
    }

    public override void Render(DrawingContext context)
    {
        var axis = new Pen(Ui.Brush("FbCloud"), 1);
        context.DrawLine(axis, new Point(Left, Top), new Point(Left, Bounds.Height - Bottom));
        context.DrawLine(axis, new Point(Left, Bounds.Height - Bottom), new Point(Bounds.Width - Right, Bounds.Height - Bottom));
        var k = Scale();
        // The axes above are drawn even with no data.
        if (k is not { } scale || Chart is not { } chart) return;
        var label = Ui.Brush("FbSilver");
        void Text(string s, Point p) => context.DrawText(
            new FormattedText(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 10, label), p);
        Text(scale.Max.ToString("0.##", CultureInfo.InvariantCulture), new Point(2, Top));
        Text(scale.Min.ToString("0.##", CultureInfo.InvariantCulture), new Point(2, Bounds.Height - Bottom - 12));
        Text(scale.From.ToString("HH:mm:ss"), new Point(Left, Bounds.Height - Bottom + 2));
        // The end time is drawn 44 pixels left of the right margin so its label stays inside the
        // control.
        Text(scale.To.ToString("HH:mm:ss"), new Point(Bounds.Width - Right - 44, Bounds.Height - Bottom + 2));
        foreach (var channel in chart.Channels)
        {
            var brush = new SolidColorBrush(channel.Color);
            var pen = new Pen(brush, 1.5);
            var points = chart.InWindow(channel).Select(s => ToPoint(s, scale)).ToList();
            // Lines join consecutive samples in the order InWindow yields them; a channel with one
            // sample gets only its marker.
            for (var i = 1; i < points.Count; i++)
                context.DrawLine(pen, points[i - 1], points[i]);
            foreach (var p in points)
                context.DrawEllipse(brush, null, p, 2.5, 2.5);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Scale() is not { } scale || Chart is not { } chart) return;
        var at = e.GetPosition(this);
        // Only samples that carry a frame count, and the nearest marker within 6 pixels wins. When
        // none qualifies, FirstOrDefault yields a default tuple whose sample is null, so no event
        // fires.
        var hit = chart.Channels.SelectMany(chart.InWindow)
            .Where(s => s.Frame != null)
            .Select(s => (s, d: Point.Distance(ToPoint(s, scale), at)))
            .Where(t => t.d <= 6)
            .OrderBy(t => t.d)
            .FirstOrDefault();
        if (hit.s?.Frame is { } frame) MarkerClicked?.Invoke(frame);
    }
}
