using System.Windows;
using System.Windows.Media;

namespace SpeakLord.Views.Controls;

/// <summary>
/// The waveform behind the player slider: <see cref="Peaks"/> (values 0..1) as bars around the
/// middle line, the part up to <see cref="Value"/> of <see cref="Maximum"/> in
/// <see cref="PlayedBrush"/>. Without peaks a thin line stands in.
/// </summary>
public sealed class WaveformView : FrameworkElement
{
    public static readonly DependencyProperty PeaksProperty = Register(nameof(Peaks), typeof(object), null);
    public static readonly DependencyProperty ValueProperty = Register(nameof(Value), typeof(double), 0.0);
    public static readonly DependencyProperty MaximumProperty = Register(nameof(Maximum), typeof(double), 1.0);
    public static readonly DependencyProperty BrushProperty = Register(nameof(Brush), typeof(Brush), Brushes.Gray);
    public static readonly DependencyProperty PlayedBrushProperty = Register(nameof(PlayedBrush), typeof(Brush), Brushes.SteelBlue);

    private static DependencyProperty Register(string name, Type type, object? fallback) =>
        DependencyProperty.Register(name, type, typeof(WaveformView),
            new FrameworkPropertyMetadata(fallback, FrameworkPropertyMetadataOptions.AffectsRender));

    // Typed object, as it comes from the slider's Tag; anything but float[] draws no bars.
    public object? Peaks { get => GetValue(PeaksProperty); set => SetValue(PeaksProperty, value); }
    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public Brush Brush { get => (Brush)GetValue(BrushProperty); set => SetValue(BrushProperty, value); }
    public Brush PlayedBrush { get => (Brush)GetValue(PlayedBrushProperty); set => SetValue(PlayedBrushProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => new(0, 32);

    protected override void OnRender(DrawingContext dc)
    {
        double width = ActualWidth, height = ActualHeight, middle = height / 2;
        var played = Maximum > 0 ? width * Math.Clamp(Value / Maximum, 0, 1) : 0;
        // A transparent background makes the whole area take clicks.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
        if (Peaks is not float[] { Length: > 0 } peaks)
        {
            dc.DrawRectangle(Brush, null, new Rect(0, middle - 1, width, 2));
            dc.DrawRectangle(PlayedBrush, null, new Rect(0, middle - 1, played, 2));
            return;
        }
        // One bar every 3 pixels, each the highest peak of its share of the buckets.
        const double step = 3;
        var bars = Math.Max(1, (int)(width / step));
        for (var i = 0; i < bars; i++)
        {
            int from = i * peaks.Length / bars, to = Math.Max(from + 1, (i + 1) * peaks.Length / bars);
            float peak = 0;
            for (var j = from; j < to && j < peaks.Length; j++) peak = Math.Max(peak, peaks[j]);
            var bar = Math.Max(1, peak * height);
            var x = i * step;
            dc.DrawRectangle(x < played ? PlayedBrush : Brush, null, new Rect(x, middle - bar / 2, 2, bar));
        }
    }
}
