using System.Windows;
using System.Windows.Media;

namespace SpeakLord.Views.Controls;

/// <summary>
/// The bar of the audio level test. <see cref="Push"/> takes an RMS level (0..1) about every
/// 20 ms; the bar shows it on a 60 dB scale and falls back smoothly between loud moments.
/// </summary>
public sealed class LevelMeter : FrameworkElement
{
    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill), typeof(Brush), typeof(LevelMeter),
        new FrameworkPropertyMetadata(Brushes.SeaGreen, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackProperty = DependencyProperty.Register(
        nameof(Track), typeof(Brush), typeof(LevelMeter),
        new FrameworkPropertyMetadata(Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsRender));

    private double _shown;

    public Brush Fill
    {
        get => (Brush)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public Brush Track
    {
        get => (Brush)GetValue(TrackProperty);
        set => SetValue(TrackProperty, value);
    }

    public void Push(float rms)
    {
        // -60 dB and below is empty, 0 dB is full.
        var level = rms <= 0 ? 0 : Math.Clamp((20 * Math.Log10(rms) + 60) / 60, 0, 1);
        _shown = Math.Max(level, _shown * 0.85);
        InvalidateVisual();
    }

    public void Reset()
    {
        _shown = 0;
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize) => new(0, 10);

    protected override void OnRender(DrawingContext dc)
    {
        var radius = ActualHeight / 2;
        dc.DrawRoundedRectangle(Track, null, new Rect(0, 0, ActualWidth, ActualHeight), radius, radius);
        if (_shown > 0)
            dc.DrawRoundedRectangle(Fill, null, new Rect(0, 0, ActualWidth * _shown, ActualHeight), radius, radius);
    }
}
