/*
 * Draws a small line chart of a numeric sequence as a WPF element, redrawing whenever the bound
 * sequence is replaced or reports an in-place change. The property-changed callback moves a weak
 * collection-changed subscription from the old source to the new one, and both paths end in
 * InvalidateVisual. OnRender then converts the items to doubles, scales them into the element's
 * bounds and draws an optional filled area under the line before the stroked line itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace TorraLix.App.Controls;

/// <summary>
/// Tiny redraw-on-demand polyline sparkline. Bind <see cref="Values"/> to any
/// <see cref="IEnumerable"/> of numeric values (double, int, long, float, ...);
/// the control redraws whenever the bound value is replaced or the source
/// collection signals that it has changed.
/// </summary>
public class Sparkline : FrameworkElement
{
    private const double VerticalPadding = 3;
    /// <summary>
    /// Frozen so this one shared static brush can serve as the property default and as the fallback
    /// when Stroke is cleared.
    /// </summary>
    private static readonly Brush DefaultStroke = MakeFrozen(Color.FromArgb(255, 200, 162, 75));

    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(nameof(Values), typeof(IEnumerable), typeof(Sparkline),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnValuesChanged));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(Sparkline),
            new FrameworkPropertyMetadata(DefaultStroke, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AreaFillProperty =
        DependencyProperty.Register(nameof(AreaFill), typeof(Brush), typeof(Sparkline),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(Sparkline),
            new FrameworkPropertyMetadata(1.6, FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable? Values
    {
        get => (IEnumerable?)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public Brush? Stroke
    {
        get => (Brush?)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public Brush? AreaFill
    {
        get => (Brush?)GetValue(AreaFillProperty);
        set => SetValue(AreaFillProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public Sparkline()
    {
        // Keeps the control visible with some height when the layout gives it no explicit size.
        MinHeight = 18;
        SnapsToDevicePixels = false;
    }

    private static void OnValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Sparkline sparkline) return;

        // Detaching from the replaced collection keeps its change events from redrawing this
        // control. The handler is held weakly, so a longer-lived collection does not keep a
        // discarded control alive.
        if (e.OldValue is INotifyCollectionChanged oldCollection)
            CollectionChangedEventManager.RemoveHandler(oldCollection, sparkline.OnValuesCollectionChanged);

        // Subscribing to the new collection lets Add, Remove or Reset on the same instance trigger
        // a redraw, which replacing the property value alone would not.
        if (e.NewValue is INotifyCollectionChanged newCollection)
            CollectionChangedEventManager.AddHandler(newCollection, sparkline.OnValuesCollectionChanged);

        sparkline.InvalidateVisual();
    }

    private void OnValuesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        try
        {
            base.OnRender(dc);
            double w = ActualWidth;
            double h = ActualHeight;
            // Skips drawing before layout has given the element a real size.
            if (w <= 0 || h <= 0) return;

            IEnumerable? values = Values;
            if (values is null) return;

            var data = new List<double>();
            foreach (object? item in values)
            {
                if (item is null) continue;
                try { data.Add(Convert.ToDouble(item, CultureInfo.InvariantCulture)); }
                catch { /* skip non-numeric samples */ }
            }

            int n = data.Count;
            // One point cannot form a line, so fewer than two usable samples draw nothing.
            if (n < 2) return;

            double min = double.MaxValue;
            double max = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                double v = data[i];
                if (v < min) min = v;
                if (v > max) max = v;
            }

            // The padding shrinks on very short controls so the two pads never exceed the height
            // and plotH stays non-negative.
            double pad = Math.Min(VerticalPadding, h / 2d);
            double plotH = Math.Max(0, h - pad * 2);
            // Higher values map to smaller y because WPF's y axis points down. With h = 24, pad =
            // 3, plotH = 18, min = 10 and max = 20, the value 15 maps to 3 + 0.5 * 18 = 12.
            double range = max - min;

            // Auto-fit: stretch the shape to fill the plot area.
            // When every sample is identical, drop the line on the vertical centre.
            double MapY(double y) =>
                range <= 0 ? pad + plotH / 2d : pad + (1 - (y - min) / range) * plotH;

            // Spread points across the full width with no left/right inset.
            double MapX(int i) => n == 1 ? 0d : i / (double)(n - 1) * w;

            // With w = 100 and five samples, sample index 2 lands at x = 2 / 4 * 100 = 50.
            var geom = new StreamGeometry();
            using (StreamGeometryContext ctx = geom.Open())
            {
                ctx.BeginFigure(new Point(MapX(0), MapY(data[0])), isFilled: false, isClosed: false);
                for (int i = 1; i < n; i++)
                    ctx.LineTo(new Point(MapX(i), MapY(data[i])), isStroked: true, isSmoothJoin: false);
            }
            geom.Freeze();

            Brush? areaFill = AreaFill;
            if (areaFill is not null)
            {
                // The area follows the same points, then drops to the bottom edge under the last
                // sample and runs back to the bottom under the first, closing a filled shape
                // beneath the line.
                var areaGeom = new StreamGeometry();
                using (StreamGeometryContext ctx = areaGeom.Open())
                {
                    ctx.BeginFigure(new Point(MapX(0), MapY(data[0])), isFilled: true, isClosed: true);
                    for (int i = 1; i < n; i++)
                        ctx.LineTo(new Point(MapX(i), MapY(data[i])), isStroked: false, isSmoothJoin: false);
                    ctx.LineTo(new Point(MapX(n - 1), h), isStroked: false, isSmoothJoin: false);
                    ctx.LineTo(new Point(MapX(0), h), isStroked: false, isSmoothJoin: false);
                }
                areaGeom.Freeze();
                // The area is drawn first so the stroked line sits on top of it.
                dc.DrawGeometry(areaFill, pen: null, areaGeom);
            }

            Brush? stroke = Stroke ?? DefaultStroke;
            // A zero or negative thickness falls back to the same value as the property's default.
            double thickness = StrokeThickness > 0 ? StrokeThickness : 1.6;
            var pen = new Pen(stroke, thickness)
            {
                LineJoin = PenLineJoin.Round,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };
            pen.Freeze();
            dc.DrawGeometry(brush: null, pen, geom);
        }
        catch
        {
            // Drawing must never throw.
        }
    }

    private static Brush MakeFrozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
