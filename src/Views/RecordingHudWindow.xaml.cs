/*
 * Drives the small status window shown while recording, while processing, and for errors, hints
 * and results. Each public Show method begins with Reset, which stops all timers and collapses
 * every state-specific part. It then makes only its own parts visible and shows the window if it
 * is hidden, so states never mix. While recording, a 20 ms timer drains the levels pushed from the
 * capture thread and draws a decaying level bar and the elapsed time. User actions are raised as
 * events for the owner. A dragged position is saved in settings relative to the monitor's work
 * area, and closing only hides the window unless ForceClose was called.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Services;

namespace SpeakLord.Views;

/// <summary>
/// The popup at the screen edge while recording and processing: level, time, mode and source,
/// progress, errors with retry, short hints and the result. It never takes the focus when it
/// appears; the user may drag it, and the spot is kept relative to the monitor.
/// </summary>
public partial class RecordingHudWindow : Window, IHudView
{
    /// <summary>Default gap above the work area's bottom, in device-independent pixels.</summary>
    private const int BottomGap = 48;

    /// <summary>
    /// How long the cancel prompt stays before the status returns to the normal recording text.
    /// </summary>
    private static readonly TimeSpan CancelConfirmationTime = TimeSpan.FromSeconds(4);

    private readonly StorageService _storage;
    /// <summary>
    /// Filled through PushLevel and emptied by RenderLevel on each render tick.
    /// </summary>
    private readonly LevelAccumulator _levels = new();
    /// <summary>
    /// 20 ms gives about 50 updates of bar and time per second while recording.
    /// </summary>
    private readonly DispatcherTimer _render = new() { Interval = TimeSpan.FromMilliseconds(20) };
    private readonly DispatcherTimer _hideTimer = new();
    private readonly DispatcherTimer _cancelTimer = new() { Interval = CancelConfirmationTime };
    /// <summary>
    /// Measures recording time only; Reset stops it and ShowRecording restarts it from zero.
    /// </summary>
    private readonly Stopwatch _elapsed = new();
    /// <summary>
    /// The level currently drawn, kept between ticks so the bar can fall back gradually.
    /// </summary>
    private double _shownLevel;
    /// <summary>
    /// True while a hint or result is shown; the close button then hides the window instead of
    /// requesting a cancel.
    /// </summary>
    private bool _transient;
    /// <summary>
    /// Lets OnClosing tell the final close at exit apart from a user close, which only hides the
    /// window.
    /// </summary>
    private bool _forceClose;

    public event Action? StopRequested;
    public event Action? CancelRequested;
    public event Action? RetryRequested;
    public event Action? RetryPricierRequested;
    public event Action? EditDismissed;
    public event Action? SettingsRequested;
    public event Action<string>? ModeSelected;

    public RecordingHudWindow(StorageService storage)
    {
        InitializeComponent();
        _storage = storage;
        _render.Tick += (_, _) => RenderLevel();
        _hideTimer.Tick += (_, _) => HideHud();
        // When the confirmation time passes without a second cancel, the status goes back to the
        // recording text.
        _cancelTimer.Tick += (_, _) =>
        {
            _cancelTimer.Stop();
            SetStatus("Aufnahme läuft", "TextBrush");
        };
        // A panel shown or hidden changes the height: keep the chosen spot on the same monitor.
        SizeChanged += (_, _) =>
        {
            if (IsVisible)
            {
                Place(ScreenPlacement.MonitorOf(new WindowInteropHelper(this).Handle));
            }
        };
    }

    /// <summary>Called on the capture thread.</summary>
    public void PushLevel(float level) => _levels.Push(level);

    public void ShowRecording(IReadOnlyList<VoiceMode> modes, string activeModeId, string sourceLabel)
    {
        Reset();
        SetStatus("Aufnahme läuft", "TextBrush");
        StatusDot.SetResourceReference(Shape.FillProperty, "RecBrush");
        StopButton.Visibility = Visibility.Visible;
        CloseButton.ToolTip = "Aufnahme verwerfen (Esc)";
        RecordingPanel.Visibility = Visibility.Visible;
        EditPanel.Visibility = Visibility.Collapsed;
        SourceText.Text = sourceLabel;

        ModePanel.Children.Clear();
        foreach (VoiceMode mode in modes)
        {
            // Read once into a local, so each radio button's click raises the id it was built
            // with.
            string id = mode.Id;
            var option = new RadioButton
            {
                Content = string.IsNullOrWhiteSpace(mode.ShortLabel) ? mode.Name : mode.ShortLabel,
                ToolTip = mode.Name,
                Tag = id,
                GroupName = "HudMode",
                IsChecked = id == activeModeId,
                Margin = new Thickness(0, 2, 12, 2),
            };
            option.SetResourceReference(ForegroundProperty, "TextBrush");
            option.Click += (_, _) => ModeSelected?.Invoke(id);
            ModePanel.Children.Add(option);
        }
        // With no modes the whole mode row is hidden rather than left empty.
        ModePanel.Visibility = modes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Drops any levels left in the accumulator from before this recording.
        _levels.Reset();
        _shownLevel = 0;
        LevelBar.Width = 0;
        _elapsed.Restart();
        TimeText.Text = "0:00";
        _render.Start();
        ShowHud();
    }

    public void SetSourceLabel(string sourceLabel) => SourceText.Text = sourceLabel;

    public void SetEditContext(int? characterCount)
    {
        // A null count means no selection is being edited, which hides the panel and empties its
        // text.
        EditPanel.Visibility = characterCount is null ? Visibility.Collapsed : Visibility.Visible;
        EditText.Text = characterCount is { } count ? $"Bearbeitet die Markierung ({count} Zeichen)" : string.Empty;
    }

    public void SetActiveMode(string modeId)
    {
        foreach (RadioButton option in ModePanel.Children.OfType<RadioButton>())
        {
            // Only the button whose Tag equals the id is checked; an unknown id unchecks them all.
            option.IsChecked = (string)option.Tag == modeId;
        }
    }

    public void ShowCancelConfirmation()
    {
        SetStatus("Noch einmal ✕ oder Esc: Aufnahme verwerfen", "WarningTextBrush");
        // Stopping before starting restarts the four-second countdown when the prompt is shown
        // again.
        _cancelTimer.Stop();
        _cancelTimer.Start();
    }

    public void ShowProcessing(string status)
    {
        Reset();
        SetStatus(status, "TextBrush");
        StatusDot.SetResourceReference(Shape.FillProperty, "AiWorkingTextBrush");
        CloseButton.ToolTip = "Verarbeitung abbrechen (Esc)";
        // The bar keeps its value: status changes within a step come without a new fraction.
        Progress.Visibility = Visibility.Visible;
        ShowHud();
    }

    public void SetProgress(double? fraction)
    {
        Progress.IsIndeterminate = fraction is null;
        // Null makes the bar indeterminate and sets Value to 0. Other values are clamped, so 1.3
        // shows a full bar and -0.2 an empty one.
        Progress.Value = Math.Clamp(fraction ?? 0, 0, 1);
    }

    public void ShowError(string message, bool canRetry, string? pricierHint = null, bool settingsFirst = false)
    {
        Reset();
        SetStatus("Fehler", "DangerBrush");
        StatusDot.SetResourceReference(Shape.FillProperty, "DangerBrush");
        CloseButton.ToolTip = "Schließen";
        ShowMessage(message, "TextBrush");

        // The pricier retry needs both a normal retry and a hint text that explains it.
        bool offerPricier = canRetry && pricierHint is not null;
        PricierText.Text = pricierHint ?? string.Empty;
        PricierText.Visibility = offerPricier ? Visibility.Visible : Visibility.Collapsed;
        RetryButton.Visibility = canRetry ? Visibility.Visible : Visibility.Collapsed;
        RetryPricierButton.Visibility = offerPricier ? Visibility.Visible : Visibility.Collapsed;

        // A rejected key (settingsFirst) is mended in the settings, not by trying again.
        ErrorPanel.Children.Clear();
        // The Clear above detaches the three buttons, so they can be added back in the chosen
        // order; an element can have only one parent.
        foreach (Button button in settingsFirst
                     ? new[] { SettingsButton, RetryButton, RetryPricierButton }
                     : new[] { RetryButton, RetryPricierButton, SettingsButton })
        {
            ErrorPanel.Children.Add(button);
        }
        // Settings becomes the accent button when it comes first or when there is no retry. For
        // example, canRetry false gives Settings AccentButton and the hidden Retry SubtleButton.
        bool settingsPrimary = settingsFirst || !canRetry;
        SettingsButton.SetResourceReference(StyleProperty, settingsPrimary ? "AccentButton" : "SubtleButton");
        RetryButton.SetResourceReference(StyleProperty, settingsPrimary ? "SubtleButton" : "AccentButton");
        ErrorPanel.Visibility = Visibility.Visible;
        ShowHud();
    }

    public void ShowHint(string message, bool isError)
    {
        Reset();
        _transient = true;
        SetStatus("Hinweis", isError ? "WarningTextBrush" : "TextBrush");
        StatusDot.SetResourceReference(Shape.FillProperty, isError ? "WarningTextBrush" : "TextFaintBrush");
        CloseButton.ToolTip = "Schließen";
        ShowMessage(message, "TextDimBrush");
        // Error hints stay for 7 seconds, other hints for 4.
        HideAfter(TimeSpan.FromSeconds(isError ? 7 : 4));
        ShowHud();
    }

    public void ShowDone(string message)
    {
        Reset();
        // Set after Reset, which clears it, so the close button only hides this result.
        _transient = true;
        SetStatus("✓ Fertig", "SuccessTextBrush");
        StatusDot.SetResourceReference(Shape.FillProperty, "SuccessTextBrush");
        CloseButton.ToolTip = "Schließen";
        ShowMessage(message, "TextDimBrush");
        HideAfter(TimeSpan.FromSeconds(3));
        ShowHud();
    }

    public void HideHud()
    {
        Reset();
        Hide();
    }

    /// <summary>Closes the window for good (at exit); any other close only hides it.</summary>
    public void ForceClose()
    {
        // Set before Close, so OnClosing lets this close go through.
        _forceClose = true;
        Reset();
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_forceClose)
        {
            // Cancelling turns any other close into a hide, so the same window can be shown again.
            e.Cancel = true;
            HideHud();
        }
        base.OnClosing(e);
    }

    /// <summary>Stops the timers and hides every part that belongs to one state only.</summary>
    private void Reset()
    {
        _render.Stop();
        _hideTimer.Stop();
        _cancelTimer.Stop();
        _elapsed.Stop();
        _transient = false;
        TimeText.Text = string.Empty;
        StopButton.Visibility = Visibility.Collapsed;
        RecordingPanel.Visibility = Visibility.Collapsed;
        Progress.Visibility = Visibility.Collapsed;
        MessageText.Visibility = Visibility.Collapsed;
        PricierText.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
    }

    private void SetStatus(string text, string brushKey)
    {
        StatusText.Text = text;
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
    }

    private void ShowMessage(string message, string brushKey)
    {
        MessageText.Text = message;
        MessageText.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        // A blank message hides the line instead of leaving an empty gap.
        MessageText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void HideAfter(TimeSpan delay)
    {
        _hideTimer.Interval = delay;
        _hideTimer.Start();
    }

    private void ShowHud()
    {
        // An already visible window is neither shown nor moved again, so switching states keeps
        // its position.
        if (IsVisible)
        {
            return;
        }
        Show();
        // A fresh appearance goes to the monitor that ActiveMonitor returns. Later size changes
        // keep the monitor the window is already on.
        Place(ScreenPlacement.ActiveMonitor());
    }

    private void Place(MonitorArea area)
    {
        AppSettings settings = _storage.Settings;
        // The gap scales with the monitor's factor; for example, a Scale of 1.5 turns 48 into 72.
        int gap = (int)Math.Round(BottomGap * area.Scale);
        ScreenPlacement.MoveTo(this, area, (width, height) =>
            ScreenPlacement.PlaceRelative(area.Work, width, height, settings.HudRelativeX, settings.HudRelativeY, gap));
    }

    private void RenderLevel()
    {
        // RMS 0..1 shown on a −50..0 dB scale, falling back slowly.
        float level = _levels.Take();
        // A level of 0.1 is −20 dB, giving (−20 + 50) / 50 = 0.6 of the track. −50 dB (about
        // 0.00316) or less gives 0, and 1 gives a full bar. Zero and below skip Log10, which has
        // no finite value there.
        double target = level <= 0 ? 0 : Math.Clamp((20 * Math.Log10(level) + 50) / 50, 0, 1);
        // A louder target shows at once, while a quieter one lets the bar shrink by 15 % per tick;
        // for example, 0.6 falls to 0.51 and then to about 0.43.
        _shownLevel = Math.Max(target, _shownLevel * 0.85);
        LevelBar.Width = LevelTrack.ActualWidth * _shownLevel;
        TimeText.Text = _elapsed.Elapsed.ToString(@"m\:ss");
    }

    private void Surface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove returns only once the mouse button is released, so the rectangle read below is
        // the final position.
        DragMove();

        // The spot is stored relative to the monitor's work area, so it fits on another monitor too.
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        if (ScreenPlacement.WindowRect(hwnd) is not { } rect)
        {
            return;
        }
        (double x, double y) = ScreenPlacement.ToRelative(ScreenPlacement.MonitorOf(hwnd).Work, rect);
        AppSettings settings = _storage.Settings;
        settings.HudRelativeX = x;
        settings.HudRelativeY = y;
        settings.HudLeft = rect.Left;
        settings.HudTop = rect.Top;
        // Saves on every drag, which also raises SettingsChanged for all listeners.
        _storage.SaveSettings();
    }

    private void StopButton_Click(object sender, RoutedEventArgs e) => StopRequested?.Invoke();

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // A hint or result has nothing left to cancel.
        if (_transient)
        {
            HideHud();
        }
        else
        {
            CancelRequested?.Invoke();
        }
    }

    private void EditDismiss_Click(object sender, RoutedEventArgs e) => EditDismissed?.Invoke();

    private void RetryButton_Click(object sender, RoutedEventArgs e) => RetryRequested?.Invoke();

    private void RetryPricierButton_Click(object sender, RoutedEventArgs e) => RetryPricierRequested?.Invoke();

    private void SettingsButton_Click(object sender, RoutedEventArgs e) => SettingsRequested?.Invoke();
}
