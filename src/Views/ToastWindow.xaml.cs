using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SpeakLord.Infrastructure;

namespace SpeakLord.Views;

/// <summary>
/// A short notice at the bottom right of the active monitor, with up to a few buttons. Only one
/// toast shows at a time: a new one replaces the current one. UI thread only.
/// </summary>
public partial class ToastWindow : Window
{
    /// <summary>Gap to the work area's edge, in device-independent pixels.</summary>
    private const int EdgeGap = 12;

    private static ToastWindow? _current;

    private readonly DispatcherTimer _timer;
    private bool _closed;

    private ToastWindow(string title, string message, TimeSpan duration,
        (string Text, bool Primary, Action Run)[] actions)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        MessageText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;

        foreach (var action in actions)
        {
            var button = new Button { Content = action.Text, Margin = new Thickness(8, 0, 0, 0) };
            button.SetResourceReference(StyleProperty, action.Primary ? "AccentButton" : "SubtleButton");
            button.Click += (_, _) =>
            {
                // Closed first: the action may show the next toast, which must stay.
                Close();
                action.Run();
            };
            ActionPanel.Children.Add(button);
        }
        ActionPanel.Visibility = actions.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        _timer = new DispatcherTimer { Interval = duration };
        _timer.Tick += (_, _) => Close();
        // The countdown waits while the pointer is on the toast, so its buttons stay reachable.
        MouseEnter += (_, _) => _timer.Stop();
        MouseLeave += (_, _) =>
        {
            // The pointer also "leaves" a toast that is going away; a closed window cannot close again.
            if (!_closed)
            {
                _timer.Start();
            }
        };
        Closed += (_, _) =>
        {
            _closed = true;
            _timer.Stop();
            if (_current == this)
            {
                _current = null;
            }
        };
    }

    public static void Show(string title, string message, TimeSpan duration,
        params (string Text, bool Primary, Action Run)[] actions)
    {
        CloseCurrent();
        var toast = new ToastWindow(title, message, duration, actions);
        _current = toast;
        toast.Show();

        MonitorArea area = ScreenPlacement.ActiveMonitor();
        int gap = (int)Math.Round(EdgeGap * area.Scale);
        ScreenPlacement.MoveTo(toast, area, (width, height) => ScreenPlacement.PlaceBottomRight(area.Work, width, height, gap));
        toast._timer.Start();
    }

    public static void CloseCurrent() => _current?.Close();

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
