/*
 * Runs one voice session at a time through a state machine: Idle, Recording, Processing and Error.
 * Toggling starts or stops audio capture. A stopped recording, a history entry or an imported file
 * becomes a Session and passes through one pipeline: optional speaker analysis, chunked
 * speech-to-text, optional language-model rewriting, saving to history, Markdown export and
 * delivery. The _session field, the _transitioning flag and a semaphore keep start, stop, cancel
 * and source switches from overlapping. Background callbacks are posted to the context captured in
 * the constructor. Progress reporting, audio retention cleanup and recovery of orphaned recordings
 * at startup share the same session state.
 */
using System.Diagnostics;
using System.IO;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Speakers;

namespace SpeakLord.Services;
/// <summary>
/// All mutable fields are plain fields with no locks, so the state stays consistent only if the
/// public methods run on the context captured in the constructor, which is also where capture, API
/// and timer callbacks are posted.
/// </summary>
public sealed class OrchestratorService
{
    /// <summary>
    /// Recordings and imported files shorter than this are discarded before any transcription. For
    /// example, a 0.4 s tap of the hotkey is deleted with a hint.
    /// </summary>
    private static readonly TimeSpan MinDuration = TimeSpan.FromSeconds(0.5);
    /// <summary>
    /// This threshold has two uses. During recording it decides whether cancelling needs a second
    /// confirming request. In the pipeline, a live recording at least this long with no recognised
    /// speech is kept as a failed history entry instead of being deleted.
    /// </summary>
    private static readonly TimeSpan CancelConfirmThreshold = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Sessions at least this long are classed as the Meeting workflow even in a non-meeting mode.
    /// This applies both in BuildRecord and when recovered orphan files are turned into entries.
    /// </summary>
    private static readonly TimeSpan MeetingDurationThreshold = TimeSpan.FromMinutes(10);
    /// <summary>
    /// A live session gets a progress bar only if it lasts at least this long. Imports get one
    /// regardless of length.
    /// </summary>
    private static readonly TimeSpan ProgressBarThreshold = TimeSpan.FromSeconds(60);
    /// <summary>
    /// This peak-amplitude limit is used in three places: to discard silent recordings in
    /// StopAsync, to reject silent imports, and to decide in SilentSourceHint which half of a
    /// combined capture stayed quiet.
    /// </summary>
    private const float SilencePeakThreshold = 0.0015f;
    private readonly StorageService _storage;
    private readonly HistoryStore _history;
    private readonly AudioCaptureService _audio;
    private readonly AudioProcessingService _audioProcessing;
    private readonly OpenAiClientService _api;
    private readonly ClipboardContextService _clipboard;
    private readonly MarkdownExportService _markdown;
    private readonly ChimeService _chimes;
    private readonly HotkeyService _hotkeys;
    private readonly SpeakerService _speakers;
    private readonly AudioImportService _import;
    /// <summary>
    /// Every event from the capture, API and timer threads is posted here before it touches fields
    /// or the HUD.
    /// </summary>
    private readonly SynchronizationContext _ui;

    /// <summary>
    /// The mode that was active before a meeting mode took over. It is kept in persisted settings,
    /// so the constructor can still switch back after a run that ended mid-meeting. The setter
    /// writes settings only when the value actually changes.
    /// </summary>
    private string ModeBeforeMeeting
    {
        get => _storage.Settings.ModeBeforeMeetingId;
        set
        {
            if (_storage.Settings.ModeBeforeMeetingId == value) return;
            _storage.Settings.ModeBeforeMeetingId = value;
            _storage.SaveSettings();
        }
    }

    // Quellenwechsel während der Aufnahme und das Stoppen der Aufnahme laufen nie gleichzeitig.
    private readonly SemaphoreSlim _sourceSwitchGate = new(1, 1);

    /// <summary>
    /// This is the single live session. Background continuations compare it with ReferenceEquals to
    /// detect that the session they started with has since been replaced or cleared.
    /// </summary>
    private Session? _session;
    /// <summary>
    /// A new source is created for each pipeline run or import. RequestCancel cancels the current
    /// one, which sends the pipeline into its cancellation branch.
    /// </summary>
    private CancellationTokenSource? _processingCts;
    /// <summary>
    /// This flag is true while a start, stop or cancel is between its first and last step. While it
    /// is set, Toggle, RequestCancel, StartMeeting and history jobs do nothing, and capture
    /// failures are deferred.
    /// </summary>
    private bool _transitioning;
    /// <summary>
    /// When a long recording is cancelled, this is set 4 s into the future. A second cancel request
    /// before that moment discards the recording without asking again.
    /// </summary>
    private DateTime _cancelArmedUntil = DateTime.MinValue;

    internal const string ConsentHintTitle = "Sind alle einverstanden?";
    internal const string ConsentHintMessage =
        "SpeakLord nimmt jetzt auch andere Personen auf. Frag vor jeder Aufnahme alle Beteiligten, " +
        "ob sie einverstanden sind – heimliche Aufnahmen können strafbar sein (§ 201 StGB). " +
        "Das gilt auch für die Sprecher-Erkennung: Stimmabdrücke sind biometrische Daten. Dieser Hinweis erscheint nur einmal.";

    /// <summary>Erlaubt den Ausweichwechsel zu einem teureren Modell – nur für einen „Erneut versuchen"-Lauf.</summary>
    private FallbackMode? _fallbackOverride;

    /// <summary>
    /// Ein erst während des Starts gemeldeter Capture-Fehler darf den Zustandswechsel nicht überlagern:
    /// er wird zurückgehalten (und ggf. sofort nach dem Aufräumen) ausgewertet.
    /// </summary>
    private Exception? _deferredCaptureFailure;

    /// <summary>Wie viel des Fortschritts auf die Vorbereitung (Kodieren, Zerteilen) entfällt.</summary>
    private const double PrepareShare = 0.05;

    /// <summary>
    /// The stage plan for the current progress bar. It is null when no bar is shown, and
    /// PublishProgress then clears the HUD bar instead of moving it.
    /// </summary>
    private ProgressPlan? _plan;
    /// <summary>
    /// The overall fraction only ever grows, because PublishProgress keeps the maximum of the old
    /// and new values.
    /// </summary>
    private double _progressFraction;
    private ProcessingStage _progressStage;
    private string _progressStatus = string.Empty;
    private bool _progressImported;
    private DateTime _progressStartedAt;
    private System.Threading.Timer? _estimateTimer;
    /// <summary>
    /// StopEstimate increments this counter. A timer tick that was already queued with an older
    /// value sees the mismatch and does nothing.
    /// </summary>
    private int _estimateVersion;

    /// <summary>
    /// The lower bound, in days, for keeping audio of failed entries, applied through
    /// RetryRetentionDays.
    /// </summary>
    public const int MinimumRetryDays = 7;
    /// <summary>
    /// This note is appended to a failed entry's error message when its audio expires.
    /// PurgeExpiredAudio checks for it with an ordinal Contains so it is never appended twice.
    /// </summary>
    internal const string UnprocessedAudioDeletedNote = "Die Aufnahme wurde nach Ablauf der Aufbewahrungsfrist gelöscht.";

    /// <summary>Lädt einen lokalen KI-Endpunkt vorab.</summary>
    public Func<ApiEndpointConfig, Task>? PreloadEndpoint { get; set; }

    /// <summary>
    /// The HUD view and the notifier are optional. Every use goes through a null-conditional call,
    /// so the orchestrator also works with neither of them set.
    /// </summary>
    public IHudView? Hud { get; set; }
    public INotifier? Notifier { get; set; }
    /// <summary>
    /// Only SetState changes this property, and SetState raises StateChanged only on a real change.
    /// </summary>
    public AppState State { get; private set; }
    public event Action<AppState>? StateChanged;

    /// <summary>
    /// All services are stored first. Then the UI context is captured, and a meeting-mode switch
    /// left over from an earlier run is undone. Only then are the event handlers attached, so no
    /// callback can run against a half-built instance.
    /// </summary>
    public OrchestratorService(StorageService storage, HistoryStore history, AudioCaptureService audio,
        AudioProcessingService audioProcessing, OpenAiClientService api, ClipboardContextService clipboard,
        MarkdownExportService markdown, ChimeService chimes, HotkeyService hotkeys, SpeakerService speakers,
        AudioImportService import)
    {
        _speakers = speakers;
        _import = import;
        _storage = storage;
        _history = history;
        _audio = audio;
        _audioProcessing = audioProcessing;
        _api = api;
        _clipboard = clipboard;
        _markdown = markdown;
        _chimes = chimes;
        _hotkeys = hotkeys;
        // Without a current context, a bare SynchronizationContext is used. Its Post queues work
        // on the thread pool, so callbacks then run without UI-thread affinity.
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        RestoreModeAfterMeeting();

        // Capture failures are raised on the capture side and are posted so that OnCaptureFailed
        // reads and changes state on the UI context.
        _audio.CaptureFailed += ex => _ui.Post(_ => OnCaptureFailed(ex), null);
        // The API client calls this policy delegate for each decision. A retry override set by
        // RetryCurrent takes effect for as long as _fallbackOverride is non-null, and otherwise
        // the saved setting applies.
        _api.FallbackPolicy = () => _fallbackOverride ?? _storage.Settings.ModelFallback;
        // Status messages from the API client are shown only while processing. The running
        // estimate is stopped first, and the message is published with no stage, so the bar keeps
        // its fraction and only the text changes.
        _api.StatusChanged += message => _ui.Post(_ =>
        {
            if (State != AppState.Processing) return;
            StopEstimate();
            Hud?.ShowProcessing(message);
            PublishProgress(message, null, 0);
        }, null);
    }

    // -------- Steuerung --------

    /// <param name="captureTarget">
    /// Ob das aktive Fenster als Ziel für das Einfügen erfasst wird.
    /// </param>
    public async void Toggle(bool captureTarget)
    {
        // The foreground window is read before anything else, including the transition check, so
        // the paste target is the window that had focus when the hotkey fired.
        var hwnd = captureTarget ? ClipboardContextService.GetForegroundWindowHandle() : IntPtr.Zero;

        // While a start, stop or cancel is still running, the press is ignored rather than queued.
        if (_transitioning) return;
        try
        {
            // The transitions are: Idle starts a recording, Recording stops it, Error dismisses
            // the error and starts a fresh recording at once, and Processing ignores the press.
            switch (State)
            {
                case AppState.Idle:
                    await StartAsync(hwnd);
                    break;
                case AppState.Recording:
                    await StopAsync();
                    break;
                case AppState.Error:
                    DismissError();
                    await StartAsync(hwnd);
                    break;
                case AppState.Processing:
                    break;
            }
        }
        catch (Exception ex)
        {
            // Toggle is async void, so an exception escaping it would surface on the
            // synchronization context. Instead, the flag is reset and FailHard cancels capture and
            // returns to Idle.
            Log.Error("Unerwarteter Fehler in Toggle.", ex);
            _transitioning = false;
            FailHard(ex);
        }
    }

    public async void StopRecording()
    {
        // This entry point only stops a recording. Unlike Toggle, it never starts one.
        if (State != AppState.Recording || _transitioning) return;
        try { await StopAsync(); }
        catch (Exception ex)
        {
            Log.Error("Unerwarteter Fehler beim Stoppen.", ex);
            _transitioning = false;
            FailHard(ex);
        }
    }

    /// <summary>
    /// Cancel means different things by state. While processing it cancels the pipeline, in Error
    /// it dismisses the error, and while recording it discards the audio, after confirmation for
    /// long takes. For example, at 20 s elapsed one request discards. At 45 s the first request
    /// only arms a 4 s window and shows a confirmation, and a second request inside that window
    /// discards.
    /// </summary>
    public async void RequestCancel()
    {
        if (_transitioning) return;
        try
        {
            switch (State)
            {
                case AppState.Processing:
                    // Cancelling the token makes the pipeline save the session as a failed entry.
                    // This keeps the audio or the transcript available for a later retry.
                    _processingCts?.Cancel();
                    break;
                case AppState.Error:
                    DismissError();
                    break;
                case AppState.Recording:
                    // Längere Aufnahmen nicht versehentlich verwerfen: ab 30 s ist eine Bestätigung nötig, darunter wird gleich verworfen.
                    if (_audio.Elapsed <= CancelConfirmThreshold || DateTime.UtcNow <= _cancelArmedUntil)
                    {
                        await CancelRecordingAsync();
                        break;
                    }
                    _cancelArmedUntil = DateTime.UtcNow.AddSeconds(4);
                    Hud?.ShowCancelConfirmation();
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error("Unerwarteter Fehler beim Abbrechen.", ex);
            _transitioning = false;
        }
    }

    public void SelectMode(string modeId)
    {
        // The previous mode must be read before SetLastMode changes the active one, because the
        // meeting bookkeeping below compares the two.
        var previous = _storage.GetActiveMode();
        _storage.SetLastMode(modeId);
        var active = _storage.GetActiveMode();

        // Der Meeting-Modus schaltet nur weg, was er selbst eingeschaltet hat – nicht den Modus, in dem der Nutzer schon war.
        if (active.MeetingMode && !previous.MeetingMode)
            ModeBeforeMeeting = previous.Id;
        else if (!active.MeetingMode)
            ModeBeforeMeeting = null;

        Hud?.SetActiveMode(active.Id);

        // Outside a recording, choosing a mode only updates settings and the HUD.
        if (State != AppState.Recording) return;

        // Mid-recording, a switch into or out of a meeting mode can change the capture source. The
        // task handles its own errors, so it is not awaited.
        _ = ApplyModeToCaptureAsync();

        if (_session is { } session)
        {
            WarnIfSpeakerModelsMissing(session, active);
            PreloadLocalAi(session);
        }
    }

    /// <summary>
    /// Weist einmal pro Aufnahme darauf hin, dass für die Sprecher-Trennung des Modus die lokalen Modelle fehlen.
    /// </summary>
    private void WarnIfSpeakerModelsMissing(Session session, VoiceMode mode)
    {
        // The warning appears at most once per session, and only when the mode separates speakers
        // and the local models are missing.
        if (session.SpeakerModelsHintShown || !mode.IdentifySpeakers || SpeakerService.ModelsInstalled) return;
        session.SpeakerModelsHintShown = true;

        Notifier?.ShowSpeakerModelsMissing("Sprecher-Erkennung noch nicht eingerichtet",
            $"Der Modus „{mode.Name}“ trennt nach Sprechern, dafür fehlen noch die lokalen Modelle " +
            $"(einmalig rund {SpeakerModels.TotalBytes / 1_048_576.0:0} MB). Die Aufnahme läuft weiter. " +
            "Lädst du sie jetzt herunter, " +
            "werden die Stimmen nach dem Stopp getrennt.");
    }

    /// <summary>
    /// Ob die Aufnahme auch andere Personen erfasst: im Meeting-Modus oder mit einer anderen Quelle als dem Mikrofon.
    /// </summary>
    internal static bool RecordsOthers(VoiceMode mode, AudioSourceKind source) =>
        mode.MeetingMode || source != AudioSourceKind.Microphone;

    /// <returns>True, wenn der Hinweis gerade erschienen ist.</returns>
    private bool RemindConsentOnce(VoiceMode mode, AudioSourceKind source)
    {
        // The flag is persisted in settings, so the consent notice appears once for the
        // installation, not once per run. It is shown only for setups that capture other people.
        var settings = _storage.Settings;
        if (settings.MeetingConsentHintShown || !RecordsOthers(mode, source)) return false;

        settings.MeetingConsentHintShown = true;
        _storage.SaveSettings();

        Notifier?.ShowInfo(ConsentHintTitle, ConsentHintMessage);
        // A true result tells StartAsync to skip the speaker-model warning, so two notifications
        // do not pop up together.
        return true;
    }

    /// <summary>
    /// Aktiviert den Meeting-Modus und startet die Aufnahme.
    /// </summary>
    public void StartMeeting()
    {
        // A meeting cannot be started while recording, processing or transitioning.
        if (State is AppState.Recording or AppState.Processing || _transitioning) return;

        var current = _storage.GetActiveMode();
        // If the current mode is already a meeting mode it is kept. Otherwise the first mode
        // flagged as a meeting mode is used, and no notice is shown unless none exists.
        var mode = current.MeetingMode
            ? current
            : _storage.Modes.FirstOrDefault(m => m.MeetingMode);

        if (mode is null)
        {
            Notifier?.ShowInfo("Kein Meeting-Modus vorhanden",
                "Lege unter „Modi“ einen Modus an und aktiviere dort „Meeting-Modus“.",
                SettingsPages.Modes);
            return;
        }

        // SelectMode records the previous mode in ModeBeforeMeeting. Toggle then runs StartAsync
        // synchronously up to its first await, which is after _transitioning is set and the state
        // becomes Recording. The check below therefore sees Idle and a cleared flag only if
        // StartAsync returned early, for example because no AI is configured.
        SelectMode(mode.Id);
        Toggle(captureTarget: false);

        // Bleibt die Aufnahme aus (schon läuft eine, oder der Start blieb in der Warn-Phase stehen),
        // darf der Modus nicht dauerhaft umspringen – sonst fehlt er für alle weiteren Aufnahmen.
        if (State != AppState.Recording && !_transitioning)
            RestoreModeAfterMeeting();
    }

    /// <summary>
    /// Im Meeting-Modus nimmt die Aufnahme Mikrofon und System-Audio gemeinsam auf; sonst gilt die eingestellte Quelle.
    /// </summary>
    private AudioSettings EffectiveAudio(VoiceMode mode)
    {
        // A fresh AudioSettings is built, so forcing Combined for a meeting never changes the
        // stored audio settings.
        var configured = _storage.Settings.Audio;
        return new AudioSettings
        {
            Source = mode.MeetingMode ? AudioSourceKind.Combined : configured.Source,
            MicrophoneDeviceId = configured.MicrophoneDeviceId,
            OutputDeviceId = configured.OutputDeviceId
        };
    }

    /// <summary>
    /// Wechselt die Aufnahmequelle passend zum aktiven Modus – auch während einer laufenden Aufnahme.
    /// </summary>
    private async Task ApplyModeToCaptureAsync()
    {
        // The semaphore keeps a source switch from overlapping StopAsync, which takes the same
        // gate around stopping the capture.
        await _sourceSwitchGate.WaitAsync();
        try
        {
            // State is checked again after waiting, because the recording may have ended while
            // this call waited for the gate.
            if (_session is not { } session || State != AppState.Recording) return;

            var audio = EffectiveAudio(_storage.GetActiveMode());
            // If the source the mode needs is already the one recording, nothing happens. This
            // makes repeated calls cheap.
            if (audio.Source == session.CaptureSource) return;

            // The switch blocks, so it runs on the thread pool. A false result leaves the
            // session's recorded source unchanged.
            if (!await Task.Run(() => _audio.SwitchSource(audio))) return;
            // The session may have been stopped or replaced while the switch ran. In that case its
            // fields and the HUD are left alone.
            if (!ReferenceEquals(_session, session)) return;

            session.CaptureSource = audio.Source;
            session.SourceDescription = AudioCaptureService.DescribeSource(audio);
            Hud?.SetSourceLabel(AudioCaptureService.ShortLabel(audio.Source));

            Log.Info($"Aufnahmequelle während der Aufnahme gewechselt: {audio.Source}.");
        }
        catch (Exception ex)
        {
            Log.Warn("Aufnahmequelle konnte nicht gewechselt werden.", ex);
            Notifier?.ShowInfo("Audio-Quelle nicht umgestellt",
                "Die Aufnahme läuft mit der bisherigen Quelle weiter. " + ex.Message, SettingsPages.Audio);
        }
        finally
        {
            _sourceSwitchGate.Release();
        }
    }

    private void RestoreModeAfterMeeting()
    {
        // Nothing is restored unless a meeting mode previously saved the mode it replaced.
        if (ModeBeforeMeeting is not { } fallbackId) return;

        // The earlier mode comes back only if a meeting mode is still active and the saved mode
        // still exists. If the user left the meeting mode themselves, or deleted the saved mode,
        // only the stored id is cleared.
        var stillMeeting = _storage.GetActiveMode().MeetingMode && _storage.FindMode(fallbackId) is not null;
        _storage.Settings.ModeBeforeMeetingId = null;
        if (stillMeeting)
            _storage.SetLastMode(fallbackId); // speichert den geleerten Wert mit
        else
            _storage.SaveSettings();
    }

    /// <summary>
    /// Verwirft die erfasste Markierung der laufenden Aufnahme; sie wird dann als normales Diktat verarbeitet.
    /// </summary>
    public void DismissEditContext()
    {
        // Only a running recording can drop its edit context.
        if (_session is not { } session || State != AppState.Recording) return;

        session.SelectedText = null;
        // Replacing ProbeTask with a completed null task changes the reference. A probe still
        // running in ApplyProbeResultAsync or awaited in StopAsync then sees the mismatch and does
        // not restore the selection.
        session.ProbeTask = Task.FromResult<string?>(null);
        Hud?.SetEditContext(null);
    }

    public async void RetryCurrent(bool allowPricier = false)
    {
        // This retries the session left in place by the pipeline's error branch. It does nothing
        // unless the state is Error.
        if (State != AppState.Error || _session is not { } session) return;

        SetState(AppState.Processing);
        // When a transcript is already stored, the pipeline skips speech-to-text and only reruns
        // the language-model step, so the label names that step.
        Hud?.ShowProcessing(session.Transcript is null ? "Transkribiere…" : "KI verarbeitet…");

        if (allowPricier)
            Log.Info("Erneuter Versuch – der Nutzer hat für diesen Lauf teurere Ausweichmodelle erlaubt.");

        // This override is read by the API client's fallback policy. It is cleared in finally so
        // the allowance never carries over to later runs.
        _fallbackOverride = allowPricier ? FallbackMode.AnyPrice : null;
        try
        {
            await RunPipelineAsync(session);
        }
        finally
        {
            _fallbackOverride = null;
        }
    }

    /// <summary>
    /// Clearing _session drops the failed session that RetryCurrent would have reused. The failure
    /// itself stays in history.
    /// </summary>
    public void DismissError()
    {
        if (State != AppState.Error) return;
        _session = null;
        Hud?.HideHud();
        SetState(AppState.Idle);
    }

    /// <summary>
    /// Verarbeitet einen Verlaufseintrag erneut: neu transkribieren oder nur die KI-Korrektur neu ausführen.
    /// </summary>
    public async Task<bool> RetryRecordAsync(SessionRecord record)
    {
        // This returns false when a recording or processing is running. An error that is still
        // shown is dismissed first.
        if (!PrepareForHistoryJob()) return false;

        // Imported entries resolve their mode through ResolveImportMode, which forces speaker
        // identification on a clone. Other entries use their stored mode, or the active mode when
        // that one no longer exists.
        var mode = record.IsImported
            ? ResolveImportMode(record.ModeId)
            : _storage.FindMode(record.ModeId) ?? _storage.GetActiveMode();
        // A blank raw transcript is turned into null, which makes the pipeline transcribe the
        // audio again instead of reusing empty text.
        string? transcript = string.IsNullOrWhiteSpace(record.RawTranscript) ? null : record.RawTranscript;

        // Fehlt einem Eintrag mit Sprecher-Trennung noch die Zuordnung der Stimmen, wird neu transkribiert.
        if (transcript is not null && NeedsSpeakerRedo(record, mode)) transcript = null;

        // Reusing RecordId makes the final save overwrite this history entry. FromHistory routes
        // delivery to a notification instead of a paste.
        _session = new Session
        {
            RecordId = record.Id,
            StartedAt = record.CreatedAt,
            SelectedText = record.OriginalText,
            WavPath = record.AudioPath,
            Duration = TimeSpan.FromSeconds(record.DurationSeconds),
            SourceDescription = record.AudioSource,
            Mode = mode,
            Transcript = transcript,
            SttProvider = record.SttProvider,
            SttModel = record.SttModel,
            FromHistory = true,
            Imported = record.IsImported
        };

        SetState(AppState.Processing);
        Hud?.ShowProcessing(_session.Transcript is null ? "Transkribiere…" : "KI verarbeitet…");
        await RunPipelineAsync(_session);
        return true;
    }

    /// <summary>
    /// Ob ein Eintrag mit Sprecher-Trennung erneut transkribiert werden muss, weil ihm noch keine Stimmen zugeordnet sind.
    /// </summary>
    private bool NeedsSpeakerRedo(SessionRecord record, VoiceMode mode)
    {
        // Edit entries and modes without speaker separation never need this. Missing audio or
        // missing local models make a redo impossible. Only then is the speaker store asked, and
        // an entry with no speakers stored is transcribed again.
        if (!mode.IdentifySpeakers || !string.IsNullOrEmpty(record.OriginalText)) return false;
        if (string.IsNullOrEmpty(record.AudioPath) || !File.Exists(record.AudioPath)) return false;
        if (!SpeakerService.ModelsInstalled) return false;

        try
        {
            return _speakers.Profiles.GetSessionSpeakers(record.Id).Count == 0;
        }
        catch (Exception ex)
        {
            Log.Warn("Stimmen des Verlaufseintrags konnten nicht gelesen werden.", ex);
            // When the speaker store cannot be read, the stored transcript is kept rather than
            // forcing a new transcription.
            return false;
        }
    }

    /// <summary>
    /// Setup checks run before the flag is set, so a refusal leaves the state untouched. The state
    /// then becomes Recording and the HUD appears before the device starts. If starting the device
    /// fails, those steps are rolled back to Idle.
    /// </summary>
    private async Task StartAsync(nint targetHwnd)
    {
        if (AiSetup.IsNeeded(_storage.Settings))
        {
            _chimes.PlayError();
            Notifier?.ShowInfo(
                "Noch keine KI eingerichtet",
                "Damit SpeakLord deine Aufnahmen in Text verwandeln kann, braucht es eine KI. " +
                "Trag unter „KI / API“ den API-Key eines Cloud-Anbieters ein – oder stell dort auf „Offline“, " +
                "dann läuft die KI kostenlos auf diesem PC.",
                SettingsPages.Api);
            return;
        }

        var mode = _storage.GetActiveMode();
        // The language-model key is checked only for modes that use it, so a plain transcript mode
        // can still record without a language-model key.
        if (mode.UseLlm && IsCloudKeyMissing(_storage.Settings.Llm))
        {
            _chimes.PlayError();
            Notifier?.ShowInfo("API-Key für die KI-Bearbeitung fehlt",
                $"Der Modus „{mode.Name}“ nutzt {ProviderPresets.DescribeProvider(_storage.Settings.Llm)}, dafür ist " +
                $"noch kein API-Key hinterlegt. Tipp: „Konfiguration von STT übernehmen“ oder den Modus „Reines Transkript“ wählen.",
                SettingsPages.Api);
            return;
        }

        _transitioning = true;
        try
        {
        var settings = _storage.Settings;
        var audioSettings = EffectiveAudio(mode);
        // The file name uses milliseconds, so two recordings in the same second do not collide.
        // The "rec_" prefix is what RecoverOrphanedRecordings later recognises.
        var session = new Session
        {
            TargetHwnd = targetHwnd,
            WavPath = Path.Combine(AppPaths.AudioDir, $"rec_{DateTime.Now:yyyyMMdd_HHmmss_fff}.wav"),
            CaptureSource = audioSettings.Source
        };

        _session = session;
        _cancelArmedUntil = DateTime.MinValue;
        SetState(AppState.Recording);
        Hud?.ShowRecording(PopupModes(), _storage.GetActiveMode().Id, AudioCaptureService.ShortLabel(audioSettings.Source));
        // Escape cancels only if the setting allows it. Every exit path turns it off again.
        _hotkeys.SetEscapeActive(settings.EscCancelsRecording);

        // Die Markierungs-Erkennung läuft im Hintergrund, während die Aufnahme schon startet.
        session.ProbeTask = targetHwnd == IntPtr.Zero
            ? Task.FromResult<string?>(null)
            : Task.Run(() => _clipboard.DetectSelection(targetHwnd));

        try
        {
            // Opening the device can block, so it runs off the UI thread. The source description
            // is produced in the same call, after Start succeeded.
            session.SourceDescription = await Task.Run(() =>
            {
                _audio.Start(audioSettings, session.WavPath);
                return AudioCaptureService.DescribeSource(audioSettings);
            });
        }
        catch (Exception ex)
        {
            Log.Error("Aufnahme konnte nicht gestartet werden.", ex);
            // The selection probe is awaited before rolling back, so its clipboard work has
            // finished before the session is dropped.
            await session.ProbeTask;
            _hotkeys.SetEscapeActive(false);
            // A meeting mode switched on by StartMeeting is undone here, because no recording will
            // ever reach StopAsync.
            RestoreModeAfterMeeting();
            _session = null;
            SetState(AppState.Idle);
            _chimes.PlayError();
            Hud?.ShowHint("Aufnahme nicht möglich: " + ex.Message, isError: true);
            Notifier?.ShowInfo("Aufnahme nicht möglich", ex.Message +
                " Unter „Audio“ lässt sich ein anderes Mikrofon oder eine andere Quelle wählen.", SettingsPages.Audio);
            return;
        }

        // Der Aufnahme-Chime der eigenen App soll nicht als Gegenseite mitlaufen.
        if (audioSettings.Source != AudioSourceKind.Microphone)
            _audio.SuppressLoopback(ChimeService.StartChimeDuration + TimeSpan.FromMilliseconds(150));

        _chimes.PlayStart();

        // At most one of the consent notice and the speaker-model warning is shown. The consent
        // notice wins.
        if (!RemindConsentOnce(_storage.GetActiveMode(), audioSettings.Source))
            WarnIfSpeakerModelsMissing(session, _storage.GetActiveMode());

        // Loading starts while the user is still speaking. It runs again later if a selection
        // turns the recording into an edit.
        PreloadLocalAi(session);
        // Both tasks are fire-and-forget and handle their own exceptions. The second reconciles
        // the capture source with a mode that was chosen while the start was still running.
        _ = ApplyProbeResultAsync(session);
        _ = ApplyModeToCaptureAsync();
        }
        finally
        {
            // A capture failure that arrived during the start was stored rather than handled. It
            // is handled now, once the flag is clear, and only if the recording is still running.
            _transitioning = false;
            if (_deferredCaptureFailure is { } failure)
            {
                _deferredCaptureFailure = null;
                if (State == AppState.Recording) OnCaptureFailed(failure);
            }
        }
    }

    /// <summary>
    /// Lädt die lokalen KI-Modelle schon während der Aufnahme, damit die Verarbeitung nicht auf das Laden wartet.
    /// </summary>
    private void PreloadLocalAi(Session session)
    {
        if (PreloadEndpoint is null) return;
        try
        {
            // Targets depend on the mode's UseLlm and on whether a selection is known. Calling
            // this again after a selection is detected adds the language model. A target that was
            // already loaded is still passed to the preload delegate again.
            var targets = PreloadTargets(_storage.Settings, _storage.GetActiveMode().UseLlm, session.IsEdit).ToList();
            if (targets.Count > 0) _ = PreloadInOrderAsync(PreloadEndpoint, targets);
        }
        catch (Exception ex)
        {
            Log.Warn("Lokale KI konnte nicht vorgeladen werden.", ex);
        }
    }

    /// <summary>
    /// Lädt die Modelle nacheinander; ein Fehler bricht die übrigen nicht ab.
    /// </summary>
    internal static async Task PreloadInOrderAsync(
        Func<ApiEndpointConfig, Task> preload, IReadOnlyList<ApiEndpointConfig> targets)
    {
        // Models load one after another. Each failure is logged and the next target is still
        // attempted.
        foreach (var target in targets)
        {
            try
            {
                // ConfigureAwait(false) lets later loads continue off the UI context. This is
                // possible because nothing here touches orchestrator state.
                await preload(target).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warn("Lokale KI konnte nicht vorgeladen werden.", ex);
            }
        }
    }

    /// <summary>
    /// Die lokalen Endpunkte, die die Verarbeitung nutzen wird: STT immer, das Sprachmodell nur bei
    /// KI-Bearbeitung oder im Edit-Modus.
    /// </summary>
    internal static IEnumerable<ApiEndpointConfig> PreloadTargets(
        AppSettings settings, bool useLlm, bool isEdit)
    {
        // The speech-to-text endpoint is yielded only if LocalAi.RoleOf returns a role for it. The
        // language-model endpoint is yielded under the same test, and only when rewriting or
        // editing will use it.
        if (LocalAi.RoleOf(settings.Stt) is not null)
            yield return settings.Stt;

        if (useLlm || isEdit)
        {
            if (LocalAi.RoleOf(settings.Llm) is not null)
                yield return settings.Llm;
        }
    }

    private async Task ApplyProbeResultAsync(Session session)
    {
        try
        {
            // The task reference is captured before awaiting, so the check below can tell whether
            // DismissEditContext replaced it in the meantime.
            var probe = session.ProbeTask;
            var selected = await probe;
            // The result is ignored when the probe found nothing, when the session ended or was
            // replaced, when recording stopped, or when the probe was dismissed.
            if (selected is null || !ReferenceEquals(_session, session) || State != AppState.Recording ||
                !ReferenceEquals(session.ProbeTask, probe)) return;

            session.SelectedText = selected;
            Hud?.SetEditContext(selected.Length);
            Log.Info($"Edit-Modus: Markierung erkannt ({selected.Length} Zeichen).");
            // A detected selection makes the session an edit, which needs the language model, so
            // preloading runs again with the new targets.
            PreloadLocalAi(session);
        }
        catch (Exception ex)
        {
            Log.Warn("Ergebnis der Markierungs-Erkennung konnte nicht übernommen werden.", ex);
        }
    }

    /// <summary>
    /// This returns true only when the key is blank, the preset is not "custom" and the base URL is
    /// not an absolute loopback address. For example, a blank key with a base URL on localhost
    /// counts as local and returns false. A blank key with a remote host or an unparsable URL
    /// returns true.
    /// </summary>
    internal static bool IsCloudKeyMissing(ApiEndpointConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.ApiKey)) return false;
        if (ProviderPresets.Get(config.ProviderPreset).Id == "custom") return false;
        return !Uri.TryCreate(config.BaseUrl, UriKind.Absolute, out var uri) || !uri.IsLoopback;
    }


    /// <summary>Modi im Overlay: alle mit „Im Popup anzeigen“ plus der aktive.</summary>
    private IReadOnlyList<VoiceMode> PopupModes()
    {
        var active = _storage.GetActiveMode();
        // The active mode is always included, even if it is hidden from the popup, so the overlay
        // can highlight it.
        return _storage.Modes.Where(m => m.ShowInPopup || m.Id == active.Id).ToList();
    }

    // -------- Pipeline --------

    private async Task StopAsync()
    {
        // The order is: wait for the selection probe, stop the capture under the gate, validate
        // length and level, then fix the mode and enter Processing. The finally block restores any
        // meeting mode and clears the flag before the pipeline runs, so Processing alone blocks
        // new toggles from then on.
        if (_session is not { } session) return;

        _transitioning = true;
        try
        {
        _hotkeys.SetEscapeActive(false);

        // A probe still running when the user stops can still turn the recording into an edit. Its
        // result is ignored if DismissEditContext replaced the task.
        var probe = session.ProbeTask;
        var selected = await probe;
        if (selected is not null && ReferenceEquals(session.ProbeTask, probe))
            session.SelectedText = selected;

        // Eine spät erkannte Markierung macht die Aufnahme zum Edit – dann auch das Sprachmodell vorladen.
        PreloadLocalAi(session);
        // Any failure deferred during start is dropped, because the recording is being stopped
        // anyway.
        _deferredCaptureFailure = null;

        RecordingResult? result;
        // Taking the gate waits for any source switch in progress to finish before the capture is
        // stopped.
        await _sourceSwitchGate.WaitAsync();
        try
        {
            result = await Task.Run(() => _audio.Stop());
        }
        catch (CaptureFailedException ex)
        {
            Log.Error("Aufnahme konnte nicht vollständig gespeichert werden.", ex);
            // When saving the file failed partway, the session is stored as a failed entry. Its
            // duration is read from whatever reached the disk, so a retry can process that part.
            session.Mode = _storage.GetActiveMode().Clone();
            session.Duration = TryReadDuration(session.WavPath);
            SaveFailure(session, ex.Message + " „Erneut versuchen“ verarbeitet, was gespeichert wurde.");
            _session = null;
            SetState(AppState.Idle);
            _chimes.PlayError();
            Hud?.ShowHint(ex.Message, isError: true);
            return;
        }
        finally
        {
            _sourceSwitchGate.Release();
        }
        _chimes.PlayStop();

        if (result is null)
        {
            Discard(session, "Keine Aufnahme vorhanden.");
            return;
        }

        // The hint is computed before the length and silence checks. It is appended to the
        // notification only for meeting workflows.
        session.SourceHint = SilentSourceHint(_audio.LastLevels, session.CaptureSource);
        session.Duration = result.Duration;
        if (result.Duration < MinDuration)
        {
            Discard(session, "Aufnahme zu kurz – verworfen.");
            return;
        }
        // Unter ~-56 dBFS: kein verwertbares Signal.
        if (result.PeakLevel < SilencePeakThreshold)
        {
            Discard(session, "Kein Audiosignal erkannt – verworfen. Bitte Audio-Quelle prüfen.");
            return;
        }

        // Der Modus wird erst beim Stopp festgeschrieben: ein während der Aufnahme gewählter Modus gilt.
        session.Mode = _storage.GetActiveMode().Clone();
        // From here on the session belongs to the pipeline. Toggle ignores presses until it
        // returns to Idle or Error.
        SetState(AppState.Processing);
        Hud?.ShowProcessing("Transkribiere…");
        }
        finally
        {
            RestoreModeAfterMeeting();
            _transitioning = false;
        }
        // The pipeline runs outside the transition block, so a cancel request during processing is
        // not blocked by the flag.
        await RunPipelineAsync(session);
    }

    private void Discard(Session session, string hint)
    {
        // TryDelete also removes any transcription checkpoint kept next to the audio file.
        TryDelete(session.WavPath);
        _session = null;
        SetState(AppState.Idle);
        Hud?.ShowHint(hint, isError: true);
    }

    private async Task CancelRecordingAsync()
    {
        // Stopping the capture happens on the thread pool. Afterwards the session is dropped
        // without saving anything, so a cancelled recording leaves no history entry.
        _transitioning = true;
        try
        {
            _deferredCaptureFailure = null;
            _hotkeys.SetEscapeActive(false);
            await Task.Run(() => _audio.Cancel());
            _session = null;
            Hud?.HideHud();
            SetState(AppState.Idle);
            Log.Info("Aufnahme abgebrochen und verworfen.");
        }
        finally
        {
            RestoreModeAfterMeeting();
            _transitioning = false;
        }
    }

    /// <summary>
    /// Ein Capture-Fehler (z. B. Gerät abgezogen) beendet die Aufnahme, nimmt das Bisherige aber mit
    /// zur Verarbeitung – statt alles mit einer Meldung wegzuwerfen.
    /// </summary>
    private async void OnCaptureFailed(Exception ex)
    {
        // Failures reported after the recording ended are ignored.
        if (State != AppState.Recording) return;

        // During a start or stop, the failure is stored. StartAsync handles it in its finally
        // block, and StopAsync clears it because it is stopping anyway.
        if (_transitioning)
        {
            _deferredCaptureFailure = ex;
            return;
        }

        // A write failure and a lost device get different titles. In both cases StopAsync then
        // processes what was captured so far.
        var writeFailed = ex is CaptureFailedException { Failure: CaptureFailure.WriteFailed };
        Notifier?.ShowInfo(writeFailed ? "Aufnahme unterbrochen" : "Audiogerät getrennt",
            ex.Message + " Die Aufnahme wurde beendet; das bisher Aufgenommene wird jetzt verarbeitet.");
        try
        {
            await StopAsync();
        }
        catch (Exception stopEx)
        {
            Log.Error("Stopp nach Geräteausfall fehlgeschlagen.", stopEx);
            _transitioning = false;
            FailHard(stopEx);
        }
    }

    private void FailHard(Exception ex)
    {
        // Cancelling capture may itself throw after an unexpected error, so that exception is
        // swallowed. The state ends as Idle rather than Error, so no retry is offered.
        try { _audio.Cancel(); } catch { }
        _hotkeys.SetEscapeActive(false);
        _session = null;
        SetState(AppState.Idle);
        Hud?.ShowHint("Unerwarteter Fehler: " + ex.Message, isError: true);
    }

    private void SetState(AppState state)
    {
        // Setting the same state again neither logs nor raises StateChanged.
        if (State == state) return;
        State = state;
        Log.Info($"Zustand: {state}");
        StateChanged?.Invoke(state);
    }

    /// <summary>
    /// Bei kombinierter Aufnahme: Hinweis, wenn eine der beiden Quellen stumm blieb.
    /// </summary>
    internal static string SilentSourceHint(CaptureLevels? levels, AudioSourceKind source)
    {
        // This applies only to combined captures where both sides reported a level. For example,
        // system peak 0.0005 with microphone peak 0.02 yields the system-audio hint. Both sides
        // silent, or both above the threshold, yield an empty string.
        if (source != AudioSourceKind.Combined || levels is null || !levels.HasMicrophone || !levels.HasSystem)
            return string.Empty;

        if (levels.SystemPeak < SilencePeakThreshold && levels.MicrophonePeak >= SilencePeakThreshold)
            return "Hinweis: Vom System-Audio kam kein Ton (bei einem Online-Meeting fehlen dann die anderen). ";

        if (levels.MicrophonePeak < SilencePeakThreshold && levels.SystemPeak >= SilencePeakThreshold)
            return "Hinweis: Vom Mikrofon kam kein Ton (deine Stimme fehlt dann in der Aufnahme). ";

        return string.Empty;
    }

    private static TimeSpan TryReadDuration(string? wavPath)
    {
        // A missing or unreadable file counts as zero length instead of throwing, so a failed save
        // can still be recorded.
        if (string.IsNullOrEmpty(wavPath) || !File.Exists(wavPath)) return TimeSpan.Zero;
        try
        {
            using var reader = new NAudio.Wave.WaveFileReader(wavPath);
            return reader.TotalTime;
        }
        catch (Exception ex)
        {
            Log.Warn("Die Länge der Aufnahme konnte nicht gelesen werden.", ex);
            return TimeSpan.Zero;
        }
    }

    /// <summary>Vermerkt den Zeitpunkt der Verarbeitung an der Aufnahme; die Aufbewahrungsfrist zählt ab dort.</summary>
    private static void MarkAudioProcessed(string wavPath)
    {
        // AudioKeptSince reads this last-write time. Touching the file after each processing
        // therefore restarts the retention period.
        try { File.SetLastWriteTime(wavPath, DateTime.Now); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Log.Warn("Der Zeitpunkt der Verarbeitung konnte an der Aufnahme nicht vermerkt werden.", ex);
        }
    }

    /// <summary>
    /// Übernimmt die Stimmen des Ausgangseintrags für den neu verarbeiteten Eintrag. Sie werden kopiert,
    /// nicht verschoben, und gelten für beide Einträge.
    /// </summary>
    private void InheritSpeakers(long fromRecordId, long toRecordId)
    {
        // An id of zero means the entry is unsaved, and identical ids would copy speakers onto
        // themselves. Both cases are skipped.
        if (fromRecordId == 0 || toRecordId == 0 || fromRecordId == toRecordId) return;

        try
        {
            var speakers = _speakers.Profiles.GetSessionSpeakers(fromRecordId);
            // Each speaker profile is recorded against the new entry with its speech seconds. The
            // original entry's speaker assignments are not removed.
            foreach (var speaker in speakers)
                _speakers.Profiles.RecordSession(speaker.Profile, toRecordId, null,
                    speaker.SpeechSeconds, string.Empty, null, 1);
        }
        catch (Exception ex)
        {
            Log.Warn("Die Stimmen konnten dem neu verarbeiteten Eintrag nicht zugeordnet werden.", ex);
        }
    }

    private static void TryDelete(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { File.Delete(path); } catch (Exception ex) { Log.Warn($"Datei {path} konnte nicht gelöscht werden.", ex); }
        // The checkpoint is removed even when deleting the audio failed, so no stale partial
        // transcript remains for that path.
        TranscriptionCheckpoint.Delete(path);
    }

    /// <summary>
    /// Führt die KI-Nachbearbeitung eines bestehenden Eintrags erneut aus – ohne neue Aufnahme und ohne STT.
    /// </summary>
    public async Task<bool> ReprocessAsync(SessionRecord source, VoiceMode mode)
    {
        // Without a raw transcript there is nothing to rewrite, so this returns false before
        // touching any state.
        if (string.IsNullOrWhiteSpace(source.RawTranscript)) return false;
        if (!PrepareForHistoryJob()) return false;

        // No RecordId is set, so the result is saved as a new history entry. SpeakersFromRecordId
        // lets FinishSavedSession copy the source entry's speakers to it.
        var session = new Session
        {
            StartedAt = DateTime.Now,
            SelectedText = source.OriginalText,
            Duration = TimeSpan.FromSeconds(source.DurationSeconds),
            SourceDescription = source.AudioSource,
            Mode = mode,
            Transcript = source.RawTranscript,
            SttProvider = source.SttProvider,
            SttModel = source.SttModel,
            FromHistory = true,
            SpeakersFromRecordId = source.Id
        };

        try
        {
            // If speakers are stored for the source entry, the dictation prompt is told the
            // transcript carries speaker labels, even though no new analysis runs. A read error
            // leaves this false.
            session.InheritedSpeakerLabels = _speakers.Profiles.GetSessionSpeakers(source.Id).Count > 0;
        }
        catch (Exception ex)
        {
            Log.Warn("Stimmen des Ausgangseintrags konnten nicht gelesen werden.", ex);
        }

        _session = session;
        SetState(AppState.Processing);
        Hud?.ShowProcessing(mode.UseLlm || session.IsEdit ? "KI verarbeitet…" : "Verarbeite…");
        await RunPipelineAsync(session);
        return true;
    }

    /// <summary>
    /// Transkribiert die gespeicherte Aufnahme eines Verlaufseintrags neu und ersetzt dessen Ergebnis.
    /// </summary>
    public async Task<bool> RetranscribeAsync(SessionRecord record, bool identifySpeakers)
    {
        // Returns false at once when the stored audio is gone, because this job always needs the
        // file.
        if (string.IsNullOrEmpty(record.AudioPath) || !File.Exists(record.AudioPath)) return false;
        if (!PrepareForHistoryJob()) return false;

        // The mode is cloned so the speaker choice made for this run does not change the stored
        // mode.
        var mode = (_storage.FindMode(record.ModeId) ?? _storage.GetActiveMode()).Clone();
        mode.IdentifySpeakers = identifySpeakers;

        // Leaving Transcript null forces speech-to-text. For a successful entry, Retranscribe
        // keeps its existing result if this run fails or finds no speech. For a failed entry it is
        // false, so the run behaves like an ordinary retry.
        var session = new Session
        {
            RecordId = record.Id,
            StartedAt = record.CreatedAt,
            SelectedText = record.OriginalText,
            WavPath = record.AudioPath,
            Duration = TimeSpan.FromSeconds(record.DurationSeconds),
            SourceDescription = record.AudioSource,
            Mode = mode,
            FromHistory = true,
            Imported = record.IsImported,
            Retranscribe = !record.IsFailed,
            ExistingMarkdownPath = record.MarkdownPath
        };

        _session = session;
        SetState(AppState.Processing);
        Hud?.ShowProcessing("Transkribiere…");
        await RunPipelineAsync(session);
        return true;
    }

    /// <remarks>
    /// Ein noch angezeigter Fehler wird verworfen; danach geht es nur im Ruhezustand weiter.
    /// </remarks>
    private bool PrepareForHistoryJob()
    {
        // An error that is still displayed is dismissed automatically, and its session is dropped.
        if (State == AppState.Error) DismissError();
        return State == AppState.Idle && !_transitioning;
    }

    /// <summary>
    /// Übernimmt eine vorhandene Aufnahme in den normalen Ablauf: gleiche Transkription, KI-Bearbeitung,
    /// Verlauf, Markdown-Export und Aufbewahrung wie bei einer frischen Mikrofonaufnahme.
    /// Ohne Angabe wird der Aufnahmezeitpunkt aus dem Dateidatum geschätzt.
    /// </summary>
    public async Task<ImportResult> ImportAsync(string sourcePath, string? modeId = null, DateTime? recordedAt = null,
        IReadOnlyList<string>? tags = null)
    {
        // The order is: validate the request, copy and normalise the file on the thread pool,
        // reject short or silent audio, save a placeholder failed entry, then run the normal
        // pipeline. Finally the result is mapped to a status by reading the entry back from
        // history.
        if (!PrepareForHistoryJob())
            return new ImportResult(ImportStatus.Rejected, "Es läuft gerade eine Aufnahme oder Verarbeitung. Bitte anschließend erneut versuchen.", 0);

        if (!File.Exists(sourcePath))
            return new ImportResult(ImportStatus.Rejected, "Die Datei wurde nicht gefunden.", 0);

        var settings = _storage.Settings;
        if (AiSetup.IsNeeded(settings))
            return new ImportResult(ImportStatus.Rejected,
                "Damit SpeakLord deine Aufnahmen in Text verwandeln kann, braucht es eine KI. " +
                "Trag unter „KI / API“ den API-Key eines Cloud-Anbieters ein – oder stell dort auf „Offline“, " +
                "dann läuft die KI kostenlos auf diesem PC.", 0);

        var mode = ResolveImportMode(modeId);
        if (mode.UseLlm && IsCloudKeyMissing(settings.Llm))
            return new ImportResult(ImportStatus.Rejected,
                $"Der Modus „{mode.Name}“ nutzt {ProviderPresets.DescribeProvider(settings.Llm)}, dafür ist noch kein API-Key hinterlegt (Seite „KI / API“).", 0);

        // The import gets its own token, so cancelling works during the file conversion.
        // RunPipelineAsync later replaces it with a fresh one.
        _processingCts?.Dispose();
        _processingCts = new CancellationTokenSource();
        var ct = _processingCts.Token;
        SetState(AppState.Processing);
        // The stage list matches what the pipeline will do for an imported session. Speaker
        // analysis is included only when the local models are installed, because ResolveImportMode
        // always asks for it.
        var importStages = new List<ProcessingStage>
        {
            ProcessingStage.Import, ProcessingStage.Transcription
        };
        if (SpeakerService.ModelsInstalled)
            importStages.Add(ProcessingStage.Speakers);
        if (mode.UseLlm) importStages.Add(ProcessingStage.Llm);
        BeginProgress(importStages, imported: true);
        ShowStatus("Lese Datei…", ProcessingStage.Import);

        // Die gesamte Normalisierung liegt auf dem Thread-Pool: große Dateien dürfen die Anzeige nicht blockieren.
        ImportedAudio imported;
        try
        {
            // _session is still null during conversion. Once the session is assigned, late
            // conversion reports stop updating the status.
            var report = StageReporter("Lese Datei…", ProcessingStage.Import, () => _session is null);
            imported = await Task.Run(
                () => _import.Import(sourcePath, AppPaths.AudioDir, report, ct), ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Log.Info("Import vom Nutzer abgebrochen.");
            EndProgress();
            Hud?.HideHud();
            SetState(AppState.Idle);
            return new ImportResult(ImportStatus.Cancelled, null, 0);
        }
        catch (Exception ex)
        {
            Log.ErrorWithoutContent("Import fehlgeschlagen.", ex);
            EndProgress();
            Hud?.HideHud();
            SetState(AppState.Idle);
            return new ImportResult(ImportStatus.Rejected, ex.Message, 0);
        }

        // Silence is checked only after the duration check. For example, a 0.3 s file is rejected
        // as too short without its peak being considered.
        string? rejection = imported.Duration < MinDuration
            ? $"Die Datei ist zu kurz."
            : imported.PeakLevel < SilencePeakThreshold
                ? "Die Datei enthält kein hörbares Signal."
                : null;
        if (rejection is not null)
        {
            TryDelete(imported.WavPath);
            EndProgress();
            Hud?.HideHud();
            SetState(AppState.Idle);
            return new ImportResult(ImportStatus.Rejected, rejection, 0);
        }

        var session = new Session
        {
            StartedAt = recordedAt ?? AudioImportService.GuessRecordedAt(File.GetLastWriteTime(sourcePath), imported.Duration),
            WavPath = imported.WavPath,
            Duration = imported.Duration,
            SourceDescription = "Datei: " + Path.GetFileName(sourcePath),
            Mode = mode,
            Imported = true,
            Tags = tags ?? []
        };

        _session = session;

        // Die Kopie existiert schon in der Datenablage. Ein Absturz vor dem regulären Ergebnissatz ließe sie
        // sonst als verwaiste Aufnahme liegen und böte „Erneut versuchen" nicht an.
        SaveFailure(session, "Die Verarbeitung dieser Datei wurde noch nicht abgeschlossen. Läuft gerade keine Verarbeitung mehr, startet „Erneut versuchen“ sie neu.");

        // This marks the import stage as complete, with an inner fraction of 1, before
        // transcription starts.
        ShowStatus("Transkribiere…", ProcessingStage.Import, 1);

        await RunPipelineAsync(session);

        // In the error branch the pipeline keeps the session and saves the failure. The saved
        // message becomes the import result.
        if (State == AppState.Error)
        {
            var error = _history.Get(session.RecordId)?.ErrorMessage;
            return new ImportResult(ImportStatus.Failed, error, session.RecordId);
        }

        // A missing entry means the no-speech path deleted it. A failed entry after a pipeline
        // that did not end in Error means it was cancelled. Anything else completed.
        var saved = session.RecordId != 0 ? _history.Get(session.RecordId) : null;
        return saved is null
            ? new ImportResult(ImportStatus.Failed, "In der Datei wurde keine Sprache erkannt.", 0)
            : saved.IsFailed
                ? new ImportResult(ImportStatus.Cancelled, null, saved.Id)
                : new ImportResult(ImportStatus.Completed, null, saved.Id);
    }

    private VoiceMode ResolveImportMode(string? modeId)
    {
        // The lookup order is: the requested mode, then the first meeting mode, then the active
        // mode. The chosen mode is cloned and speaker identification is forced on the clone only.
        var mode = _storage.FindMode(modeId)
            ?? _storage.Modes.FirstOrDefault(m => m.MeetingMode)
            ?? _storage.GetActiveMode();
        var resolved = mode.Clone();
        resolved.IdentifySpeakers = true;
        return resolved;
    }

    private async Task RunPipelineAsync(Session session)
    {
        // Endpoint settings are cloned at the start, so changes made in the settings during a long
        // run do not affect it. Recording the fallback model later changes only the local LLM
        // copy.
        var settings = _storage.Settings;
        var stt = settings.Stt.Clone();
        var llm = settings.Llm.Clone();
        var mode = session.Mode;

        _processingCts?.Dispose();
        _processingCts = new CancellationTokenSource();
        var ct = _processingCts.Token;

        // An import has already begun its plan. Other sessions get a bar only when imported or
        // long, and _plan stays null otherwise.
        if (_plan is null && (session.Imported || session.Duration >= ProgressBarThreshold))
            BeginProgress(PipelineStages(session), session.Imported);

        try
        {
            var freshlyTranscribed = false;
            // A stored transcript skips both speaker analysis and speech-to-text, which is how
            // history retries reach the rewriting step directly.
            if (session.Transcript is null)
            {
                freshlyTranscribed = true;
                if (string.IsNullOrEmpty(session.WavPath) || !File.Exists(session.WavPath))
                    throw new InvalidOperationException("Die Aufnahme dieser Session ist nicht mehr vorhanden.");

                session.SttProvider = ProviderPresets.DescribeProvider(stt);
                session.SttModel = stt.ModelName;

                // Speaker analysis runs before speech-to-text. A non-null result switches
                // transcription to diarized mode with timestamps.
                if (session.Speakers is null && mode.IdentifySpeakers && !session.IsEdit)
                    session.Speakers = await IdentifySpeakersAsync(session, ct);

                var sttUsage = new ModelUsage();
                session.Transcript = await TranscribeAsync(session, stt, sttUsage, ct);
                session.SttModel = sttUsage.Describe(stt.ModelName);
                if (sttUsage.UsedFallback(stt.ModelName))
                    session.FallbackNote = "Anbieter überlastet – Transkription mit Ausweichmodell. ";
                // Here the pricier-fallback allowance is withdrawn right after transcription. The
                // language-model request made later in this run therefore follows the saved
                // fallback setting.
                _fallbackOverride = null;
            }

            var transcript = session.Transcript.Trim();
            // No speech has three outcomes. A retranscription keeps the old entry. A live
            // recording of at least 30 s with its audio still present is saved as a failed entry
            // with its checkpoint removed. Anything else, including imports, has its audio and any
            // existing entry deleted.
            if (transcript.Length == 0)
            {
                _session = null;
                SetState(AppState.Idle);
                if (session.Retranscribe)
                {
                    Hud?.ShowHint("Keine Sprache erkannt – der Eintrag bleibt unverändert.", isError: true);
                    return;
                }
                // Längere Aufnahmen ohne erkannte Sprache bleiben im Verlauf, damit sie sich erneut transkribieren lassen.
                if (!session.Imported && session.Duration >= CancelConfirmThreshold &&
                    !string.IsNullOrEmpty(session.WavPath) && File.Exists(session.WavPath))
                {
                    session.Transcript = null;
                    TranscriptionCheckpoint.Delete(session.WavPath);
                    SaveFailure(session, "Es wurde keine Sprache erkannt. Die Aufnahme bleibt erhalten – „Erneut versuchen“ transkribiert sie noch einmal.");
                    Hud?.ShowHint("Keine Sprache erkannt – die Aufnahme bleibt im Verlauf.", isError: true);
                    return;
                }
                TryDelete(session.WavPath);
                if (session.RecordId != 0) _history.Delete(session.RecordId);
                Hud?.ShowHint("Keine Sprache erkannt.", isError: true);
                return;
            }

            // This applies only to a live dictation that was just transcribed. A transcript that
            // EasterEgg.IsMicDrop accepts makes the session discard its audio and record and show
            // the notifier's MicDrop instead of a result.
            if (freshlyTranscribed && !session.IsEdit && !session.Retranscribe && !session.Imported && !session.FromHistory && EasterEgg.IsMicDrop(transcript))
            {
                TryDelete(session.WavPath);
                if (session.RecordId != 0) _history.Delete(session.RecordId);
                _session = null;
                Hud?.HideHud();
                SetState(AppState.Idle);
                Notifier?.MicDrop();
                return;
            }

            var result = transcript;
            var llmApplied = false;
            var llmUsage = new ModelUsage();

            // An edit sends the selected text plus the spoken instruction to the language model. A
            // dictation is rewritten only when the mode enables it. Otherwise the trimmed
            // transcript is the result.
            if (session.IsEdit)
            {
                var (system, user) = PromptBuilder.BuildEdit(session.SelectedText!, transcript, settings.EditPromptAddition);
                ShowStatus("KI bearbeitet Text…", ProcessingStage.Llm);
                // The estimate grows with prompt size: 6 s plus 1 s per 1500 characters, clamped
                // to 6–90 s. For example, a 3000-character prompt gives 8 s, and 200 000
                // characters reach the 90 s cap.
                EstimateProgress(ProcessingStage.Llm, 0, 1, ExpectedLlmSeconds(system.Length + user.Length));
                result = await _api.ChatAsync(llm, system, user, ct, llmUsage, true);
                result = PromptBuilder.CleanLlmOutput(result, session.SelectedText);
                llmApplied = true;
            }
            else if (mode.UseLlm)
            {
                var (system, user) = PromptBuilder.BuildDictation(mode, transcript, session.Speakers is not null || session.InheritedSpeakerLabels);
                ShowStatus("KI verarbeitet…", ProcessingStage.Llm);
                EstimateProgress(ProcessingStage.Llm, 0, 1, ExpectedLlmSeconds(system.Length + user.Length));
                result = await _api.ChatAsync(llm, system, user, ct, llmUsage, true);
                result = PromptBuilder.CleanLlmOutput(result, null);
                llmApplied = true;
            }

            // An empty language-model answer is treated as a failure. This puts the session into
            // Error with a retry instead of saving an empty result.
            if (string.IsNullOrWhiteSpace(result))
                throw new ApiException("Die KI hat ein leeres Ergebnis geliefert.");

            // When the language model fell back, its description replaces the model name stored on
            // the record. The note mentions transcription as well if that step also fell back.
            if (llmApplied && llmUsage.UsedFallback(llm.ModelName))
            {
                llm.ModelName = llmUsage.Describe(llm.ModelName);
                session.FallbackNote = session.FallbackNote.Length > 0
                    ? "Anbieter überlastet – Transkription und KI-Bearbeitung mit Ausweichmodell. "
                    : "Anbieter überlastet – KI-Bearbeitung mit Ausweichmodell. ";
            }

            var record = BuildRecord(session, transcript, result, llmApplied ? llm : null);
            record.Status = "ok";
            record.ErrorMessage = null;
            // BuildRecord leaves Tags null for an existing entry, so the stored tags are reloaded
            // here and not wiped by the overwrite.
            if (record.Tags is null && record.Id != 0)
            {
                try { record.Tags = _history.Get(record.Id)?.Tags; }
                catch (Exception ex) { Log.Warn("Schlagwörter des Eintrags konnten nicht gelesen werden.", ex); }
            }

            // Neu-Transkription ersetzt die Markdown-Datei des Eintrags, wenn es sie noch gibt.
            var markdownTarget = !string.IsNullOrEmpty(session.ExistingMarkdownPath) && File.Exists(session.ExistingMarkdownPath)
                ? session.ExistingMarkdownPath : null;

            record.MarkdownPath = markdownTarget;
            // A retranscription whose Markdown file still exists rewrites that file even when
            // Markdown export is now disabled.
            if ((settings.MarkdownEnabled && mode.SaveMarkdown) || markdownTarget is not null)
            {
                try
                {
                    var existing = session.ExistingMarkdownPath;
                    // Export failures are reported but do not fail the run. The record then keeps
                    // the existing path or null.
                    record.MarkdownPath = await Task.Run(() => _markdown.ExportOrReplace(record, existing), ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Error("Markdown-Datei konnte nicht geschrieben werden.", ex);
                    Notifier?.ShowInfo("Markdown-Export fehlgeschlagen", ex.Message, SettingsPages.General);
                }
            }

            // Aufbewahrungsfrist 0 = Audio sofort löschen.
            if (settings.EffectiveAudioRetentionDays == 0)
            {
                TryDelete(session.WavPath);
                record.AudioPath = null;
            }
            else if (!string.IsNullOrEmpty(session.WavPath) && File.Exists(session.WavPath))
            {
                record.AudioPath = session.WavPath;
                MarkAudioProcessed(session.WavPath);
            }

            // The save assigns the id for new entries. It is copied back to the session before
            // FinishSavedSession uses it for speakers.
            _history.Save(record);
            session.RecordId = record.Id;
            result = FinishSavedSession(session, record, result);

            // The state becomes Idle before delivery. ShowFeedback then skips its chime and HUD
            // message if a new recording has started in the meantime.
            _session = null;
            EndProgress();
            SetState(AppState.Idle);

            DeliveryFeedback feedback;
            try
            {
                // Delivery problems never undo the saved entry. They only change the feedback
                // message.
                feedback = await DeliverAsync(session, record, result);
            }
            catch (Exception ex)
            {
                Log.Error("Ergebnis konnte nicht ausgeliefert werden – es steht im Verlauf.", ex);
                feedback = new DeliveryFeedback("Nicht eingefügt – das Ergebnis steht im Verlauf", false);
            }
            ShowFeedback(feedback);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Log.Info("Verarbeitung vom Nutzer abgebrochen.");
            // The cancellation message depends on what a retry can reuse: the audio file when it
            // still exists, otherwise the transcript.
            var hasAudio = !string.IsNullOrEmpty(session.WavPath) && File.Exists(session.WavPath);
            SaveFailure(session, hasAudio
                ? "Verarbeitung abgebrochen – die Aufnahme bleibt für „Erneut versuchen“ erhalten."
                : "Verarbeitung abgebrochen – „Erneut versuchen“ verarbeitet das Transkript noch einmal.");
            _session = null;
            Hud?.HideHud();
            SetState(AppState.Idle);
        }
        catch (Exception ex)
        {
            // Other failures keep _session and enter Error, so RetryCurrent can rerun the same
            // session. A 401 or 403 status is passed to the HUD separately.
            Log.Error("Verarbeitung fehlgeschlagen.", ex);
            SaveFailure(session, ex.Message);
            SetState(AppState.Error);
            _chimes.PlayError();
            Hud?.ShowError(ex.Message, true,
                (ex as ApiException)?.PricierFallbackHint,
                (ex as ApiException)?.StatusCode is 401 or 403);
        }
        finally
        {
            // The progress bar is cleared on every exit path, including early returns.
            EndProgress();
        }
    }

    /// <summary>
    /// Geschätzte Dauer der KI-Nachbearbeitung nach Länge des Prompts – für die Fortschrittsanzeige.
    /// </summary>
    private static double ExpectedLlmSeconds(int promptCharacters) =>
        Math.Clamp(6d + promptCharacters / 1500d, 6, 90);

    private async Task<string> TranscribeAsync(Session session, SttConfig stt, ModelUsage usage, CancellationToken ct)
    {
        // Whether the endpoint is local only changes the status text and how PrepareAsync prepares
        // the audio.
        var local = NetworkGuard.IsLocal(stt.BaseUrl);

        // The preparation status is shown only for recordings longer than one minute.
        if (session.Duration > TimeSpan.FromMinutes(1))
            ShowStatus(local ? "Bereite Audio vor…" : "Komprimiere Audio…", ProcessingStage.Transcription);

        var prepared = await _audioProcessing.PrepareAsync(session.WavPath!, stt.TransportMode, ct, local);

        try
        {
            var diarize = session.Speakers is not null;
            // The checkpoint key covers transport, diarization, chunk layout, language and
            // vocabulary prompt. If any of these change, stored partial results are not reused.
            var key = TranscriptionCheckpoint.BuildKey(stt.TransportMode, diarize, prepared.Chunks, stt.Language, stt.VocabularyPrompt);
            var checkpoint = TranscriptionCheckpoint.Load(session.WavPath!, key);
            if (checkpoint.Count > 0)
                Log.Info($"Transkription wird fortgesetzt: {checkpoint.Count} von {prepared.Chunks.Count} Abschnitten liegen bereits vor.");

            var count = prepared.Chunks.Count;
            // Chunks share the part of the bar after preparation. For example, with four chunks,
            // chunk index 1 moves from 0.05 + 0.95 × 1/4 = 0.2875 to 0.525. The expected time is 5
            // % of the chunk length, at least 4 s, so a 600 s chunk is estimated at 30 s.
            void Report(int index)
            {
                var from = PrepareShare + (1 - PrepareShare) * index / count;
                var to = PrepareShare + (1 - PrepareShare) * (index + 1) / count;
                var seconds = Math.Max(4, prepared.Chunks[index].Duration.TotalSeconds * PrepareShare);
                ShowStatus(count == 1 ? "Transkribiere…" : $"Transkribiere… ({index + 1}/{count})",
                    ProcessingStage.Transcription, from);
                EstimateProgress(ProcessingStage.Transcription, from, to, seconds);
            }

            var transcribed = await ChunkedTranscriber.RunAsync(_api, stt, prepared.Chunks, diarize, checkpoint, usage, Report, ct);
            var parts = transcribed.Parts;
            var timed = transcribed.Timed;

            // Die Sprecherzuordnung braucht Zeitmarken der Transkription.
            if (session.Speakers is not null)
            {
                // Speaker labels can be added only when the transcription returned timestamps.
                // Otherwise the speakers are dropped and plain text is returned.
                if (transcribed.AnyTimestamps)
                    return SpeakerTranscript.Build(timed, session.Speakers.Analysis, session.Speakers.Label, session.Speakers.Samples);

                Log.Warn("Die Transkription lieferte keine Zeitmarken – Sprecherzuordnung entfällt für diese Session.");
                session.Speakers = null;
                Notifier?.ShowInfo("Sprecher nicht zugeordnet",
                    "Das gewählte Transkriptions-Modell liefert keine Zeitmarken. Das Transkript wurde ohne Sprechernamen erstellt.", SettingsPages.Api);
            }

            return string.Join(" ", parts);
        }
        finally
        {
            // Temporary chunk files are cleaned up whether transcription succeeded, failed or was
            // cancelled.
            prepared.Cleanup();
        }
    }

    private async Task<SessionSpeakers?> IdentifySpeakersAsync(Session session, CancellationToken ct)
    {
        // Without local models, the recording is processed without speakers. The hint about
        // separating speakers later appears only when the retention setting keeps audio.
        if (!SpeakerService.ModelsInstalled)
        {
            // Ohne lokale Modelle keine Sprechertrennung: die Aufnahme wird ohne Sprecher verarbeitet.
            var hint = _storage.Settings.EffectiveAudioRetentionDays == 0
                ? ""
                : " Nach dem Download lässt sich diese Aufnahme im Verlauf über „Sprecher erkennen“ nachträglich trennen.";
            Notifier?.ShowSpeakerModelsMissing("Ohne Sprechertrennung verarbeitet",
                $"Der Modus „{session.Mode.Name}“ trennt nach Sprechern, die lokalen Modelle sind aber noch nicht installiert." + hint);
            return null;
        }

        ShowStatus("Erkenne Sprecher…", ProcessingStage.Speakers);

        try
        {
            var wavPath = session.WavPath!;
            // Once analysis has finished, the flag makes any late progress reports from the
            // analysis thread do nothing.
            var analysing = true;
            var report = StageReporter("Erkenne Sprecher…", ProcessingStage.Speakers, () => analysing);

            SessionSpeakers? speakers;
            try
            {
                speakers = await Task.Run(() => _speakers.Analyze(wavPath, report, ct), ct);
            }
            finally
            {
                analysing = false;
            }

            // A null result from a successful analysis means only one voice was found. A hint is
            // recorded and the rest of the pipeline runs without diarization.
            if (speakers is null)
                session.SpeakerHint = "Nur eine Stimme erkannt – keine Sprechertrennung. ";

            return speakers;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the pipeline saves the session as cancelled. Any other
            // analysis error only removes speaker labels.
            throw;
        }
        catch (Exception ex)
        {
            Log.Error("Sprecher-Erkennung fehlgeschlagen – weiter ohne Sprecherzuordnung.", ex);
            Notifier?.ShowInfo("Sprecher-Erkennung fehlgeschlagen", ex.Message, SettingsPages.Api);
            return null;
        }
    }

    private void ShowFeedback(DeliveryFeedback feedback)
    {
        // The chime and HUD message are skipped if processing did not end in Idle, or if a new
        // session has already started.
        if (State != AppState.Idle || _session is not null) return;
        _chimes.PlayDone();
        if (feedback.Success)
            Hud?.ShowDone(feedback.Message);
        else
            Hud?.ShowHint(feedback.Message, isError: true);
    }

    internal readonly record struct DeliveryFeedback(string Message, bool Success);

    /// <summary>
    /// Meldung nach dem Einfügen mit der Zahl der eingefügten Wörter.
    /// </summary>
    internal static string PastedMessage(string result)
    {
        // Splitting on whitespace with empty entries removed counts words. For example, " two
        // words " gives 2. Counts above 999 are formatted with the current culture's group
        // separator.
        var words = result.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries).Length;
        return words == 1 ? "Eingefügt · 1 Wort" : $"Eingefügt · {words:N0} Wörter";
    }

    private async Task<DeliveryFeedback> DeliverAsync(Session session, SessionRecord record, string result)
    {
        var mode = session.Mode;
        // The meeting flag comes from the record's workflow, so long dictations in non-meeting
        // modes count as meetings too.
        var isMeeting = record.Workflow == Workflows.Meeting;
        var speakers = session.Speakers;
        var unnamed = speakers?.Unnamed ?? 0;

        // Aus dem Verlauf, beim Import oder ohne automatisches Einfügen: nur melden, ggf. in die Zwischenablage.
        if (session.FromHistory || session.Imported || !mode.AutoPaste)
        {
            // Imports are never copied to the clipboard. History jobs and non-paste modes copy
            // only when the mode asks for it.
            var copied = !session.Imported && mode.CopyToClipboard
                && await Task.Run(() => ClipboardContextService.CopyToClipboard(result));

            var title = session.FromHistory
                ? "Neu verarbeitet · " + mode.Name
                : session.Imported
                    ? "Externes Meeting fertig · " + TextUtil.Truncate(record.ImportFileName, 40)
                    : isMeeting ? "Meeting-Protokoll fertig" : "Ergebnis fertig · " + mode.Name;
            if (copied) title += " · in Zwischenablage";

            Notifier?.ShowResult(
                record,
                title,
                (isMeeting ? session.SourceHint : string.Empty) + session.FallbackNote + SpeakerNote() +
                TextUtil.Truncate(result.ReplaceLineEndings(" "), speakers is null ? 140 : 90),
                unnamed);
            return new DeliveryFeedback(session.Imported ? "Externes Meeting fertig"
                : isMeeting ? "Meeting-Protokoll fertig"
                : copied ? "Fertig · in der Zwischenablage" : "Fertig · steht im Verlauf", true);
        }

        // The paste runs on the thread pool and targets the window captured at the hotkey press. A
        // zero handle leads to the clipboard-only outcome message below.
        var paste = await Task.Run(() => _clipboard.Paste(session.TargetHwnd, result, mode.CopyToClipboard));
        if (paste == PasteOutcome.Failed)
        {
            Notifier?.ShowResult(record, "Ergebnis nicht eingefügt",
                SpeakerNote() + "Die Zwischenablage war gerade gesperrt. Das Ergebnis steht im Verlauf – von dort lässt es sich kopieren.",
                unnamed);
            return new DeliveryFeedback("Nicht eingefügt – das Ergebnis steht im Verlauf", false);
        }

        if (paste == PasteOutcome.ClipboardOnly)
        {
            Notifier?.ShowResult(
                record,
                "In die Zwischenablage kopiert",
                SpeakerNote() + (session.TargetHwnd == IntPtr.Zero
                    ? "Kein Zielfenster – mit Strg+V einfügen."
                    : "Einfügen war nicht möglich – mit Strg+V einfügen."),
                unnamed);
            return new DeliveryFeedback("In der Zwischenablage – mit Strg+V einfügen", false);
        }

        // After a successful paste, a notification appears only when new unnamed voices need
        // names.
        if (unnamed > 0)
            Notifier?.ShowResult(record, "Neue Stimmen erkannt", SpeakerNote().Trim(), unnamed);

        return new DeliveryFeedback(PastedMessage(result), true);

        string SpeakerNote()
        {
            // When there is no speaker analysis, the note falls back to the single-voice hint, or
            // to an empty string.
            if (speakers is null) return session.SpeakerHint ?? string.Empty;

            var note = $"{speakers.Total} Sprecher erkannt";
            if (speakers.Recognized > 0) note += $", {speakers.Recognized} wiedererkannt";
            if (unnamed > 0) note += $", {unnamed} noch ohne Namen";
            return note + ". ";
        }
    }

    private SessionRecord BuildRecord(Session session, string transcript, string? result, LlmConfig? llm)
    {
        // Edit comes first. Then imports, meeting modes and sessions of at least 10 minutes count
        // as Meeting. Everything else is Dictation. For example, a 12-minute dictation in a normal
        // mode is saved as a meeting.
        var workflow = session.IsEdit
            ? Workflows.Edit
            : session.Imported || session.Mode.MeetingMode || session.Duration >= MeetingDurationThreshold
                ? Workflows.Meeting
                : Workflows.Dictation;

        // Tags are produced only for new entries, from the mode and workflow defaults plus the
        // session's own tags. Existing entries get null, and the pipeline reloads their stored
        // tags.
        return new SessionRecord
        {
            Id = session.RecordId,
            CreatedAt = session.StartedAt,
            ModeId = session.Mode.Id,
            ModeName = session.Mode.Name,
            Workflow = workflow,
            AudioSource = session.SourceDescription,
            DurationSeconds = Math.Round(session.Duration.TotalSeconds, 1),
            SttProvider = session.SttProvider,
            SttModel = session.SttModel,
            LlmProvider = llm is null ? string.Empty : ProviderPresets.DescribeProvider(llm),
            LlmModel = llm?.ModelName ?? string.Empty,
            RawTranscript = transcript,
            ResultText = result,
            OriginalText = session.IsEdit ? session.SelectedText : null,
            Tags = session.RecordId != 0
                ? null
                : SessionTags.CleanList(SessionTags.DefaultTags(session.Mode, workflow).Concat(session.Tags))
        };
    }

    /// <summary>
    /// Schließt eine gespeicherte Session ab: Checkpoint entfernen und Stimmen dem Eintrag zuordnen.
    /// Fehler dabei lassen das gespeicherte Ergebnis gültig.
    /// </summary>
    /// <returns>Das Ergebnis mit den endgültigen Sprechernamen.</returns>
    private string FinishSavedSession(Session session, SessionRecord record, string result)
    {
        // Speaker bookkeeping runs after the entry has been saved. An error here is logged while
        // the saved result stays as it is.
        try
        {
            // Das frische Ergebnis wurde gesichert: der Checkpoint wird nicht mehr gebraucht.
            TranscriptionCheckpoint.Delete(session.WavPath);

            if (session.Speakers is not null)
            {
                // Imported sessions pass SpeakerService.ImportedEmbeddingWeight instead of 1 when
                // completing the session.
                var changes = _speakers.CompleteSession(session.Speakers, record.Id, session.Imported ? SpeakerService.ImportedEmbeddingWeight : 1d);
                if (changes.Count > 0)
                {
                    // Label changes from completing the session are applied to the returned text
                    // and to the record's transcript and result in memory.
                    result = SpeakerService.ApplyLabelChanges(result, changes);
                    record.RawTranscript = SpeakerService.ApplyLabelChanges(record.RawTranscript, changes);
                    record.ResultText = SpeakerService.ApplyLabelChanges(record.ResultText, changes);
                }
            }
            else if (session.Retranscribe)
            {
                // Ausdrücklicher Verzicht auf Sprechernamen – alte Stimmgeschichten würden sie sonst wiederbringen.
                _speakers.Profiles.ClearSession(record.Id);
            }
            else if (session.InheritedSpeakerLabels)
            {
                InheritSpeakers(session.SpeakersFromRecordId, record.Id);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Stimmen konnten dem gespeicherten Eintrag nicht zugeordnet werden – das Ergebnis bleibt gültig.", ex);
        }
        // Nach jeder gespeicherten Session abgelaufene Aufnahmen aufräumen.
        try { PurgeExpiredAudio(); }
        catch (Exception ex) { Log.Warn("Abgelaufene Aufnahmen konnten nicht aufgeräumt werden.", ex); }

        return result;
    }

    /// <summary>
    /// Speichert eine fehlgeschlagene Session im Verlauf, damit sie sich korrigieren oder später samt
    /// Audiodatei erneut verarbeiten lässt.
    /// </summary>
    private void SaveFailure(Session session, string message)
    {
        // A retranscription never writes a failure, so the earlier successful entry stays
        // unchanged.
        if (session.Retranscribe) return;

        try
        {
            if (session.RecordId != 0)
            {
                // An existing entry that already holds a good result is never overwritten by a
                // later failure. Only failed entries are updated.
                var existing = _history.Get(session.RecordId);
                if (existing is not null && !existing.IsFailed)
                {
                    Log.Info($"Fehler bei Eintrag {session.RecordId} – das vorhandene Ergebnis bleibt unverändert.");
                    return;
                }
            }

            // A failed entry keeps any transcript already produced, so a retry can skip
            // speech-to-text. The audio path is stored only if the file still exists.
            var record = BuildRecord(session, session.Transcript ?? string.Empty, string.Empty, null);
            record.Status = "failed";
            record.ErrorMessage = message;
            record.AudioPath = !string.IsNullOrEmpty(session.WavPath) && File.Exists(session.WavPath) ? session.WavPath : null;
            _history.Save(record);
            session.RecordId = record.Id;
        }
        catch (Exception ex)
        {
            Log.Error("Fehlgeschlagene Session konnte nicht im Verlauf gesichert werden.", ex);
        }
    }

    // -------- Fortschritt --------

    /// <summary>Meldet den Fortschritt einer längeren Verarbeitung; null, sobald sie beendet ist.</summary>
    public event Action<ProgressInfo?>? ProgressChanged;

    /// <summary>Der zuletzt gemeldete Fortschritt oder null, wenn keine Fortschrittsleiste läuft.</summary>
    public ProgressInfo? CurrentProgress { get; private set; }

    /// <summary>
    /// Startet die Fortschrittsleiste für einen Import oder eine voraussichtlich lange Session.
    /// </summary>
    private void BeginProgress(IEnumerable<ProcessingStage> stages, bool imported)
    {
        // A plan with no steps is replaced by null, which hides the bar. This happens, for
        // example, for a retry of only a transcript in a mode without rewriting.
        StopEstimate();
        var plan = new ProgressPlan(stages);
        _plan = plan.Steps > 0 ? plan : null;
        _progressFraction = 0;
        _progressImported = imported;
        _progressStartedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Every explicit status update stops the running time estimate first, so the timer cannot
    /// override the newer text.
    /// </summary>
    private void ShowStatus(string status, ProcessingStage? stage = null, double inner = 0)
    {
        StopEstimate();
        Hud?.ShowProcessing(status);
        PublishProgress(status, stage, inner);
    }

    /// <summary>
    /// The status text is always stored, so a later estimate tick can repost it.
    /// </summary>
    private void PublishProgress(string status, ProcessingStage? stage, double inner)
    {
        _progressStatus = status;
        if (_plan is null)
        {
            Hud?.SetProgress(null);
            return;
        }

        if (stage is { } current)
        {
            _progressStage = current;
            // Taking the maximum keeps the bar from moving backwards when a later report for a
            // stage maps to a lower overall value.
            _progressFraction = Math.Max(_progressFraction, _plan.Overall(current, inner));
        }

        // The step number comes from the most recent stage. A report without a stage reuses it.
        CurrentProgress = new ProgressInfo(status, _progressFraction, _plan.StepOf(_progressStage), _plan.Steps,
            _progressImported, _progressStartedAt, _plan.Stages);
        Hud?.SetProgress(_progressFraction);
        ProgressChanged?.Invoke(CurrentProgress);
    }

    /// <summary>
    /// Schiebt die Leiste während eines Schritts ohne eigene Rückmeldung anhand der erwarteten Dauer voran.
    /// </summary>
    private void EstimateProgress(ProcessingStage stage, double from, double to, double expectedSeconds)
    {
        // This does nothing without a plan. Otherwise a timer ticks every 400 ms and posts to the
        // UI context, where it moves the bar between from and to by the share of expected time
        // that has elapsed.
        if (_plan is null) return;
        StopEstimate();

        var version = _estimateVersion;
        var started = DateTime.UtcNow;
        _estimateTimer = new System.Threading.Timer(_ => _ui.Post(__ =>
        {
            // Ticks from a stopped estimate, from a cleared plan or outside Processing are dropped
            // by comparing the captured version.
            if (version != _estimateVersion || _plan is null || State != AppState.Processing) return;
            var share = ProgressPlan.Estimated((DateTime.UtcNow - started).TotalSeconds, expectedSeconds);
            PublishProgress(_progressStatus, stage, from + (to - from) * share);
        }, null), null, 400, 400);
    }

    private void StopEstimate()
    {
        // The version is incremented before disposing, because a tick may already be posted to the
        // UI context and must not run afterwards.
        _estimateVersion++;
        _estimateTimer?.Dispose();
        _estimateTimer = null;
    }

    private void EndProgress()
    {
        StopEstimate();
        // If neither a plan nor a reported progress exists, nothing is announced, so repeated
        // calls raise ProgressChanged only once.
        if (_plan is null && CurrentProgress is null) return;

        _plan = null;
        CurrentProgress = null;
        Hud?.SetProgress(null);
        ProgressChanged?.Invoke(null);
    }

    private static List<ProcessingStage> PipelineStages(Session session)
    {
        var stages = new List<ProcessingStage>();
        if (session.Transcript is null)
        {
            // These conditions match the pipeline's own: speaker analysis only for fresh, non-edit
            // transcriptions with the local models installed.
            if (session.Speakers is null && session.Mode.IdentifySpeakers && !session.IsEdit && SpeakerService.ModelsInstalled)
                stages.Add(ProcessingStage.Speakers);
            stages.Add(ProcessingStage.Transcription);
        }
        if (session.IsEdit || session.Mode.UseLlm)
            stages.Add(ProcessingStage.Llm);
        return stages;
    }

    /// <summary>
    /// Meldet den Fortschritt eines Hintergrundschritts in 2-%-Stufen an die Oberfläche.
    /// </summary>
    private Action<double> StageReporter(string label, ProcessingStage stage, Func<bool> stillCurrent)
    {
        // Each reporter keeps its own last step, so progress values are forwarded only when they
        // cross a 2 % boundary. For example, 0.37 and 0.375 both map to step 18, and only the
        // first is posted.
        var lastStep = -1;
        return progress =>
        {
            var step = (int)(progress * 50);
            if (step == lastStep) return;
            lastStep = step;

            _ui.Post(_ =>
            {
                // Posts that arrive after processing ended, or after the caller's stillCurrent
                // turns false, are ignored.
                if (State != AppState.Processing || !stillCurrent()) return;
                // Percent is rounded down to tens. For example, 0.37 gives 30. It is added to the
                // label only when no bar is shown and the value is strictly between 0 and 100.
                var percent = (int)(progress * 100) / 10 * 10;
                ShowStatus(_plan is null && percent > 0 && percent < 100 ? $"{label} {percent} %" : label, stage, progress);
            }, null);
        };
    }

    // -------- Aufbewahrung --------

    /// <summary>
    /// Seit wann die Aufnahme eines Eintrags aufbewahrt wird: Zeitpunkt der letzten Verarbeitung, frühestens die Aufnahme selbst.
    /// </summary>
    public static DateTime AudioKeptSince(SessionRecord record)
    {
        // Without a usable file, the creation time counts. Otherwise the later of creation time
        // and last processing time counts. For example, an entry created on day 1 and reprocessed
        // on day 20 is measured from day 20.
        if (string.IsNullOrEmpty(record.AudioPath)) return record.CreatedAt;
        try
        {
            if (!File.Exists(record.AudioPath)) return record.CreatedAt;
            var processed = File.GetLastWriteTime(record.AudioPath);
            return processed > record.CreatedAt ? processed : record.CreatedAt;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return record.CreatedAt;
        }
    }

    /// <summary>Nicht verarbeitete Aufnahmen bleiben mindestens <see cref="MinimumRetryDays"/> Tage für „Erneut versuchen“.</summary>
    public static int RetryRetentionDays(int days) =>
        days >= 0 ? Math.Max(days, MinimumRetryDays) : -1;

    /// <summary>
    /// A negative retention disables cleanup. Processed entries expire after the configured number
    /// of days. Entries that were never processed use RetryRetentionDays. For example, 3 days
    /// becomes 7, 30 stays 30, and 0 becomes 7, so failed audio survives while processed audio is
    /// deleted at once.
    /// </summary>
    public int PurgeExpiredAudio()
    {
        try
        {
            var days = _storage.Settings.EffectiveAudioRetentionDays;
            if (days < 0) return 0;

            var deleted = 0;
            foreach (var record in ExpiredAudio(days))
            {
                DeleteRecording(record.AudioPath);
                record.AudioPath = null;
                _history.Save(record);
                deleted++;
            }

            var unprocessed = 0;
            foreach (var record in ExpiredUnprocessedAudio(RetryRetentionDays(days)))
            {
                DeleteRecording(record.AudioPath);
                record.AudioPath = null;
                // The deletion note is appended only once, even if the same entry passes through
                // this loop again.
                if (record.ErrorMessage?.Contains(UnprocessedAudioDeletedNote, StringComparison.Ordinal) != true)
                {
                    record.ErrorMessage = string.IsNullOrWhiteSpace(record.ErrorMessage)
                        ? UnprocessedAudioDeletedNote
                        : record.ErrorMessage.TrimEnd() + " " + UnprocessedAudioDeletedNote;
                }
                _history.Save(record);
                unprocessed++;
            }

            if (deleted > 0)
                Log.Info($"Aufbewahrungsfrist abgelaufen: {deleted} Aufnahme(n) gelöscht.");
            if (unprocessed > 0)
                Log.Info($"Aufbewahrungsfrist abgelaufen: {unprocessed} nicht verarbeitete Aufnahme(n) gelöscht.");
            return deleted + unprocessed;
        }
        catch (Exception ex)
        {
            Log.Warn("Abgelaufene Aufnahmen konnten nicht aufgeräumt werden.", ex);
            return 0;
        }
    }

    private List<SessionRecord> ExpiredAudio(int days)
    {
        // The history query narrows by the cutoff. The second filter applies the last-processed
        // time from AudioKeptSince, so recently reprocessed files survive. The live session's
        // entry is excluded.
        var cutoff = DateTime.Now.AddDays(-days);
        return _history.GetKeptAudioOlderThan(cutoff)
            .Where(record => record.Id != _session?.RecordId)
            .Where(record => AudioKeptSince(record) < cutoff)
            .ToList();
    }

    private List<SessionRecord> ExpiredUnprocessedAudio(int retryDays)
    {
        // A negative retry retention means unprocessed audio is kept indefinitely.
        if (retryDays < 0) return new List<SessionRecord>();

        var cutoff = DateTime.Now.AddDays(-retryDays);
        return _history.GetUnprocessedAudioOlderThan(cutoff)
            .Where(record => record.Id != _session?.RecordId)
            .Where(record => AudioKeptSince(record) < cutoff)
            .ToList();
    }

    /// <summary>
    /// This counts with the same selection that PurgeExpiredAudio deletes, which lets a caller show
    /// a candidate retention before applying it.
    /// </summary>
    public int CountExpiringAudio(int days) =>
        days >= 0 ? ExpiredAudio(days).Count + ExpiredUnprocessedAudio(RetryRetentionDays(days)).Count : 0;

    private static void DeleteRecording(string? audioPath) => TryDelete(audioPath);

    /// <summary>
    /// Räumt den Audioordner beim Start auf: Aufnahmen eines abgebrochenen Laufs kommen als fehlgeschlagene
    /// Einträge in den Verlauf, nicht mehr verwendete Dateien werden gelöscht.
    /// </summary>
    public void RecoverOrphanedRecordings()
    {
        try
        {
            // Stored paths are first adjusted to the current audio folder, so files there are
            // matched to their entries by name.
            var relocated = _history.RelocateAudioPaths(AppPaths.AudioDir);
            if (relocated > 0)
                Log.Info($"Audiopfade an den verschobenen Datenordner angepasst: {relocated} Einträge.");

            // Referenced files are matched by file name, ignoring case.
            var referenced = new HashSet<string>(
                _history.GetReferencedAudioPaths().Select(path => Path.GetFileName(path) ?? string.Empty),
                StringComparer.OrdinalIgnoreCase);
            var processStart = ProcessStartTime();

            foreach (var file in Directory.EnumerateFiles(AppPaths.AudioDir))
            {
                var name = Path.GetFileName(file);
                // Files referenced by history, or modified or created since shortly before this
                // process started, are never touched.
                if (referenced.Contains(name) || IsFromThisRun(file, processStart)) continue;

                // Only complete "rec_*.wav" files are candidates for recovery. Any name containing
                // ".part" is treated as leftover and deleted below.
                var isRecording = name.StartsWith("rec_", StringComparison.OrdinalIgnoreCase)
                    && name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
                    && !name.Contains(".part", StringComparison.OrdinalIgnoreCase);
                if (!isRecording)
                {
                    // Der Checkpoint einer noch vorhandenen Aufnahme bleibt liegen.
                    if (name.EndsWith(TranscriptionCheckpoint.Extension, StringComparison.OrdinalIgnoreCase) &&
                        File.Exists(file.Substring(0, file.Length - TranscriptionCheckpoint.Extension.Length)))
                        continue;

                    TryDelete(file);
                    continue;
                }

                double seconds = 0;
                // If the header cannot be read because of I/O or access errors, the file is left
                // in place. Other exceptions, including EndOfStreamException, leave the length at
                // zero, so the file is deleted as broken.
                try
                {
                    using var reader = new NAudio.Wave.WaveFileReader(file);
                    seconds = reader.TotalTime.TotalSeconds;
                }
                catch (IOException ex) when (ex is not EndOfStreamException)
                {
                    Log.Warn($"Aufnahme {name} ließ sich beim Aufräumen nicht lesen – sie bleibt liegen.", ex);
                    continue;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.Warn($"Kein Zugriff auf {name} beim Aufräumen – sie bleibt liegen.", ex);
                    continue;
                }
                catch (Exception ex)
                {
                    Log.Info($"Aufnahme {name} hat einen defekten Kopf und wird gelöscht ({ex.GetType().Name}).");
                }

                // Recordings shorter than 2 s are deleted rather than recovered.
                if (seconds < 2)
                {
                    TryDelete(file);
                    continue;
                }

                // Recovered entries take the currently active mode, because the mode used during
                // the lost run is not known.
                var mode = _storage.GetActiveMode();
                _history.Save(new SessionRecord
                {
                    CreatedAt = File.GetCreationTime(file),
                    ModeId = mode.Id,
                    ModeName = mode.Name,
                    Workflow = seconds >= MeetingDurationThreshold.TotalSeconds ? Workflows.Meeting : Workflows.Dictation,
                    AudioSource = "Wiederhergestellte Aufnahme",
                    DurationSeconds = Math.Round(seconds, 1),
                    AudioPath = file,
                    Status = "failed",
                    ErrorMessage = "SpeakLord wurde während dieser Aufnahme beendet. „Erneut versuchen“ transkribiert die gerettete Aufnahme."
                });
                Log.Info($"Verwaiste Aufnahme wiederhergestellt: {name} ({seconds:0} s)");
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Wiederherstellung verwaister Aufnahmen fehlgeschlagen.", ex);
        }
    }

    private static DateTime ProcessStartTime()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.StartTime;
        }
        catch
        {
            // If the start time cannot be read, the current time is used. Only files modified or
            // created within the last 2 s are then treated as belonging to this run.
            return DateTime.Now;
        }
    }

    /// <summary>Dateien, die dieser Lauf angelegt oder beschrieben hat, werden beim Aufräumen nicht angefasst.</summary>
    internal static bool IsFromThisRun(string file, DateTime processStart)
    {
        try
        {
            // The 2 s margin also protects files touched just before the process start time. On
            // any error the file counts as belonging to this run, so it is left alone.
            var threshold = processStart.AddSeconds(-2);
            return File.GetLastWriteTime(file) >= threshold || File.GetCreationTime(file) >= threshold;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// This holds the mutable state of one run, whether a live recording, a history job or an
    /// import. It is shared between the start, stop and pipeline methods through _session or a
    /// local reference.
    /// </summary>
    private sealed class Session
    {
        public long RecordId;
        public nint TargetHwnd;
        public string? SelectedText;
        public string? WavPath;
        public TimeSpan Duration;
        public string? Transcript;
        public bool FromHistory;
        public SessionSpeakers? Speakers;
        public bool SpeakerModelsHintShown;
        public long SpeakersFromRecordId;
        public bool InheritedSpeakerLabels;
        public string? SpeakerHint;
        public AudioSourceKind CaptureSource;
        public bool Retranscribe;
        public string? ExistingMarkdownPath;
        public bool Imported;
        public DateTime StartedAt = DateTime.Now;
        /// <summary>
        /// A completed null probe by default means "no selection". Awaiting it never blocks for
        /// sessions that did not capture a target window.
        /// </summary>
        public Task<string?> ProbeTask = Task.FromResult<string?>(null);
        public string SourceDescription = string.Empty;
        public VoiceMode Mode = new();
        public string SttProvider = string.Empty;
        public string SttModel = string.Empty;
        public string SourceHint = string.Empty;
        public string FallbackNote = string.Empty;
        public IReadOnlyList<string> Tags = [];

        /// <summary>
        /// Any non-empty selected text makes the session an edit. This changes the prompt, disables
        /// speaker analysis, and adds the language model to preloading and to the progress stages.
        /// </summary>
        public bool IsEdit => !string.IsNullOrEmpty(SelectedText);
    }
}
