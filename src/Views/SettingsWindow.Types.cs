using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using SpeakLord.Models;
using SpeakLord.Services;
using SpeakLord.Speakers;
using Button = System.Windows.Controls.Button;
using IO = System.IO;

namespace SpeakLord.Views;

public partial class SettingsWindow : Window
{
    private static readonly FallbackMode[] FallbackModes =
    [
        FallbackMode.NoExtraCost,
        FallbackMode.SlightlyPricier,
        FallbackMode.AnyPrice,
        FallbackMode.Off
    ];

    /// <summary>A hint for a provider's settings: what is missing and, optionally, a button that helps.</summary>
    internal sealed record EndpointHint(
        EndpointFix Fix, string Text,
        string? ButtonLabel = null, string? BaseUrl = null,
        ProviderPreset? Provider = null);

    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Maps a history entry's date to its group, relative to today.</summary>
    private sealed class HistoryGroupConverter(DateTime today) : IValueConverter
    {
        /// <summary>
        /// Values that are not a DateTime get an empty group. Today is fixed when the converter is
        /// built, so groups do not shift at midnight.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is DateTime when ? HistoryGrouping.GroupOf(when, today) : string.Empty;

        /// <summary>
        /// One-way only; writing back is ignored.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>A row of the import list: a title and an info line, optionally shown as a warning.</summary>
    public sealed class ImportRow
    {
        public string Title { get; init; } = string.Empty;
        public string Info { get; init; } = string.Empty;
        public bool InfoIsWarning { get; init; }

        public long Id { get; init; }
    }

    /// <summary>
    /// One step in the import window's checklist: pending, the one
    /// running, or done.
    /// </summary>
    public sealed record ImportStepItem(string Label, int State)
    {
        /// <summary>
        /// Any state other than 1 or 2 counts as pending.
        /// </summary>
        public bool IsDone => State == 2;
        public bool IsCurrent => State == 1;
    }

    private static readonly string[] MeetingTimeFormats = ["d.M.yyyy H:mm", "d.M.yy H:mm", "d.M.yyyy H.mm", "d.M.yyyy"];

    /// <summary>
    /// Includes the top and bottom margins, not just the rendered height.
    /// </summary>
    internal static double OuterHeight(FrameworkElement element)
        => element.ActualHeight + element.Margin.Top + element.Margin.Bottom;

    /// <summary>Whether a provider preset is chosen that is not the local one.</summary>
    internal static bool IsRemotePreset(string? preset) => !string.IsNullOrEmpty(preset) && preset != LocalAi.PresetId;

    /// <summary>
    /// Measures the download speed in bytes per second, smoothed over
    /// the samples taken so far.
    /// </summary>
    private sealed class DownloadMeter
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// -1 marks that no sample has been taken yet.
        /// </summary>
        private long _lastBytes = -1;
        private double _lastSeconds;
        private double _speed;

        public double Sample(long done)
        {
            double now = _clock.Elapsed.TotalSeconds;

            // Fewer bytes than before: a new file started, so start over.
            if (_lastBytes < 0 || done < _lastBytes)
            {
                // Only the baseline is reset here; the previous speed stays on show until a full
                // second has been measured on the new file.
                _lastBytes = done;
                _lastSeconds = now;
                return _speed;
            }

            // Measure at most once per second.
            double elapsed = now - _lastSeconds;
            if (elapsed < 1.0)
                return _speed;

            double instantSpeed = (done - _lastBytes) / elapsed;
            _lastBytes = done;
            _lastSeconds = now;
            // The baseline moves before this check, so a rejected jump is not measured again on
            // the next sample.
            if (instantSpeed > 2147483648d)
                return _speed; // implausible jump, ignored

            // The first real measurement is taken as it is; after that each one counts 30 %. With
            // 1000 B/s smoothed and 2000 B/s measured: 700 + 600 = 1300 B/s.
            _speed = _speed <= 0 ? instantSpeed : _speed * 0.7 + instantSpeed * 0.3;
            return _speed;
        }
    }

    /// <summary>
    /// Passes progress reports to the UI, keeping only the last when the UI is busy.
    ///
    /// The download loop reports faster than the UI can draw; without this the
    /// dispatcher would be flooded with calls. Callable from any thread,
    /// <paramref name="show"/> runs on the UI thread.
    /// </summary>
    private sealed class LatestOnUi<T>(Dispatcher dispatcher, Action<T> show) : IProgress<T>
    {
        private readonly object _gate = new();
        private T _latest = default!;
        private bool _queued;

        public void Report(T value)
        {
            lock (_gate)
            {
                _latest = value;
                if (_queued)
                    return;
                // At most one dispatcher call is pending at a time; later reports only replace the
                // value it will show.
                _queued = true;
            }

            // Background priority lets input and rendering go first.
            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                T last;
                // _queued is cleared before show runs, so a report that arrives during show queues
                // a fresh call instead of being lost.
                lock (_gate) { last = _latest; _queued = false; }
                show(last);
            }));
        }
    }

    internal sealed record OfflineView(string Status, bool Offline, bool ShowDetails, bool HideFallback);

    internal sealed record OfflineState(bool ProgramsReady, bool SttModel, bool TextModel, bool SpeakerModels, bool SttLocal, bool LlmLocal, bool CloudSaved);

    /// <summary>
    /// A voice as a row of the settings. The name is edited in place; when the
    /// typed name belongs to another voice, the row offers to merge both.
    /// </summary>
    public sealed class SpeakerRow : INotifyPropertyChanged
    {
        private string _editName = string.Empty;

        public long Id { get; init; }

        /// <summary>Finds another voice with the given name, skipping the row's own id.</summary>
        public Func<long, string, string?>? FindTwin { get; init; }

        public string OriginalName { get; init; } = string.Empty;

        public string EditName
        {
            get => _editName;
            set
            {
                // Setting the same name again raises no change events.
                if (_editName == value)
                    return;
                _editName = value;
                OnChanged(nameof(EditName));
                // The other properties are all computed from EditName, so each must be raised
                // here. A new property derived from the name needs its own call.
                OnChanged(nameof(IsDirty));
                OnChanged(nameof(HasMergeTarget));
                OnChanged(nameof(MergeHint));
                OnChanged(nameof(CommitHint));
            }
        }

        /// <summary>
        /// True only when SpeakerNameProblem finds nothing wrong with the edited name compared with
        /// the original.
        /// </summary>
        public bool IsDirty => SpeakerNameProblem(EditName, OriginalName) is null;

        /// <summary>
        /// Without FindTwin there is never a merge target. The lookup uses the trimmed name.
        /// </summary>
        public string? MergeTarget => IsDirty ? FindTwin?.Invoke(Id, EditName.Trim()) : null;

        public bool HasMergeTarget => MergeTarget is not null;

        public string MergeHint
        {
            get
            {
                string? target = MergeTarget;
                return target is null
                    ? string.Empty
                    : $"Es gibt schon eine Stimme „{target}“. Enter oder ✓ führt beide zusammen – sonst einen anderen Namen wählen.";
            }
        }

        public string CommitHint
        {
            get
            {
                string? target = MergeTarget;
                return target is null ? "Name übernehmen" : $"Mit „{target}“ zusammenführen";
            }
        }

        public string Info { get; init; } = string.Empty;
        public string Sample { get; init; } = string.Empty;
        public string ClipToolTip { get; init; } = string.Empty;
        public string SpeechLabel { get; init; } = string.Empty;
        public Visibility ClipVisibility { get; init; }
        public Visibility BadgeVisibility { get; init; }
        public Visibility SampleVisibility { get; init; }
        public SessionSpeaker? Session { get; init; }
        public string? SessionAudioPath { get; init; }
        public bool HasClip { get; init; }
        public bool IsNew { get; init; }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    internal enum EndpointFix {
        None,
        MoveClaudeToLlm,
        CorrectBaseUrl,
        SwitchProvider
    }

    internal enum RawViewSwitch {
        Keep,
        ShowRaw,
        BackToResult
    }

    /// <summary>Eine Zeile des Schlagwort-Filters: eines der auswählbaren Schlagwörter oder der Sammeleintrag für Schlagwortlose.</summary>
    public sealed partial record TagFilterItem {
        public int Count { get; init; } = Count;

        public bool IsActive { get; init; } = IsActive;

        public bool IsUntagged { get; init; } = IsUntagged;

        public string AccessibleName =>
            $"Nach {(IsUntagged ? "Einträgen ohne Schlagwort" : "Schlagwort " + Label)} filtern, {Count} Einträge";

        /// <summary>„Nur mit diesem Filter anzeigen“ im Kontextmenü einer Zeile.</summary>
        public string ShowOnlyHeader => IsUntagged
            ? "Nur Einträge ohne Schlagwort anzeigen"
            : "Nur „" + Label + "“ anzeigen";

        /// <summary>„… löschen …“ im Kontextmenü einer Zeile.</summary>
        public string DeleteEntriesHeader => (Count == 1 ? "Den Eintrag" : $"Alle {Count} Einträge")
            + (IsUntagged ? " ohne Schlagwort löschen…" : " mit „" + Label + "“ löschen…");

        /// <summary>„Schlagwort … entfernen …“ im Kontextmenü einer Zeile – die Einträge selbst bleiben.</summary>
        public string RemoveTagHeader => "Schlagwort „" + Label + "“ entfernen (Einträge bleiben)…";

        /// <summary>
        /// The untagged row has no tag to remove, so the action is hidden there.
        /// </summary>
        public Visibility RemoveTagVisibility =>
            IsUntagged ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Ein Schlagwort am Eintrag.</summary>
    public sealed record DetailTagItem(string Name, bool IsMain) {
        public string ToolTip => IsMain
            ? "Haupt-Schlagwort: bestimmt den Unterordner der Markdown-Datei"
            : "Rechtsklick: als Haupt-Schlagwort festlegen";
    }

    public sealed partial record TagFilterItem(string Label, int Count, bool IsActive, bool IsUntagged);
}
