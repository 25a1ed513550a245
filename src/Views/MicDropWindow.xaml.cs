using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SpeakLord.Infrastructure;
using SpeakLord.Services;

namespace SpeakLord.Views;

/// <summary>
/// The easter egg: a microphone drops onto the bottom of the active monitor, bounces four times
/// (one thump each) and tips over, then fades out.
/// </summary>
public partial class MicDropWindow : Window
{
    private const double Gravity = 2600;    // DIP/s²
    private const double Bounce = 0.45;     // share of the speed kept after an impact
    private const int Impacts = 4;
    private static readonly double[] TiltAfterImpact = [25, 55, 80, 90];

    private static MicDropWindow? _current;

    private readonly ChimeService _chimes;
    private readonly DispatcherTimer _frame = new() { Interval = TimeSpan.FromMilliseconds(15) };
    private readonly Stopwatch _clock = new();
    private double _last;
    private double _top = -130;
    private double _speed;
    private int _impact;
    private double _restingSince = -1;
    private bool _closed;

    private MicDropWindow(ChimeService chimes)
    {
        InitializeComponent();
        _chimes = chimes;
        _frame.Tick += (_, _) => Step();
        Closed += (_, _) =>
        {
            _closed = true;
            _frame.Stop();
            if (_current == this)
            {
                _current = null;
            }
        };
    }

    public static void Play(ChimeService chimes)
    {
        CloseCurrent();
        var window = new MicDropWindow(chimes);
        _current = window;
        window.Show();

        MonitorArea area = ScreenPlacement.ActiveMonitor();
        ScreenPlacement.MoveTo(window, area,
            (width, height) => ScreenPlacement.PlaceRelative(area.Work, width, height, null, null, bottomGap: 0));
        window.Position();
        window._clock.Start();
        window._frame.Start();
    }

    public static void CloseCurrent() => _current?.Close();

    private double Floor => Stage.ActualHeight - Mic.Height - 6;

    private void Step()
    {
        if (_closed)
        {
            return;
        }
        double now = _clock.Elapsed.TotalSeconds;
        double dt = Math.Min(0.05, now - _last);
        _last = now;

        if (_impact < Impacts)
        {
            _speed += Gravity * dt;
            _top += _speed * dt;
            if (_top >= Floor)
            {
                _top = Floor;
                _impact++;
                _chimes.PlayMicDropThump(_impact);
                _speed = -_speed * Bounce;
                if (_impact == Impacts)
                {
                    _restingSince = now;
                }
            }
        }

        // The tilt eases towards the angle reached with the last impact.
        double target = _impact == 0 ? 0 : TiltAfterImpact[_impact - 1];
        MicTilt.Angle += (target - MicTilt.Angle) * Math.Min(1, dt * 12);
        Position();

        if (_restingSince >= 0)
        {
            double resting = now - _restingSince;
            // Lies still for a moment, then fades out within half a second.
            Opacity = Math.Clamp(1 - (resting - 1.2) / 0.5, 0, 1);
            if (resting >= 1.7)
            {
                Close();
            }
        }
    }

    private void Position()
    {
        Canvas.SetLeft(Mic, (Stage.ActualWidth - Mic.Width) / 2);
        // Turned about the bottom of the handle, the body would sink into the floor by half its width.
        Canvas.SetTop(Mic, _top - Mic.Width / 2 * Math.Sin(MicTilt.Angle * Math.PI / 180));
    }
}
