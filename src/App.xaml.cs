/*
 * Tray application start-up and lifetime for a speech-recording tool. OnStartup decides the
 * process's role: a data-wipe helper, a second instance that forwards its command over IPC and
 * exits, or the single owner of a session mutex. The owner first installs a staged update and
 * builds the service container in Compose, which also wires HUD, hotkey, tray and IPC events to
 * the orchestrator. After that it shows at most one start-up toast and runs the command-line
 * command. Update state, housekeeping and the settings window are coordinated through fields
 * shared by UI-thread handlers, background tasks and a timer.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Services;
using SpeakLord.Speakers;
using SpeakLord.Updates;
using SpeakLord.Views;
using IoFile = System.IO.File;
using IoPath = System.IO.Path;

namespace SpeakLord;

/// <summary>
/// Composition root: builds the service graph, wires the tray icon, the recording HUD and
/// the update handling, and reacts to command-line and IPC commands.
/// </summary>
public partial class App : Application, INotifier
{
    public App()
    {
    }

    /// <summary>
    /// Lock object that lets only one housekeeping pass run at a time. Passes can come from the
    /// start-up task and from the timer.
    /// </summary>
    private readonly object _housekeepingGate = new();
    /// <summary>
    /// Used as both the due time and the period of the timer, so the first timed pass comes six
    /// hours after start. The start-up task covers the first pass.
    /// </summary>
    private static readonly TimeSpan HousekeepingInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// Runs on thread-pool threads. It purges expired audio, drops orphaned speaker profiles and
    /// old sample clips, and deletes stale test WAVs from the temp folder. A failure in the profile
    /// step is logged and the temp cleanup still runs.
    /// </summary>
    private void RunHousekeeping(OrchestratorService orchestrator, SpeakerProfileStore speakerProfiles,
        StorageService storage)
    {
        // Overlapping runs would work on the same files (temp purge vs. scan).
        if (!Monitor.TryEnter(_housekeepingGate))
        {
            // TryEnter does not block, so an overlapping pass is skipped rather than queued. It
            // returns before the try, so the finally never calls Exit on a lock this thread does
            // not hold.
            return;
        }

        try
        {
            orchestrator.PurgeExpiredAudio();
            try
            {
                speakerProfiles.RemoveOrphans();

                // Sample clips of unnamed voices are kept only as long as the retry window.
                int days = OrchestratorService.RetryRetentionDays(storage.Settings.EffectiveAudioRetentionDays);
                // A negative retention from RetryRetentionDays means no clip deletion at all. For
                // example, 7 days gives a cutoff seven days before now, and older clips are
                // removed.
                if (days >= 0)
                {
                    int removed = speakerProfiles.DeleteStaleClips(DateTime.Now.AddDays(-days));
                    if (removed > 0)
                    {
                        Log.Info($"Aufbewahrungsfrist abgelaufen: {removed} Hörprobe(n) unbenannter Stimmen gelöscht.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Stimmprofile und Hörproben konnten nicht aufgeräumt werden.", ex);
            }

            // Only files matching the speaklord-test-*.wav pattern in the user's temp folder are
            // touched.
            string? tempDir = IoPath.GetTempPath();
            foreach (string file in Directory.EnumerateFiles(tempDir, "speaklord-test-*.wav"))
            {
                // Each file has its own try, so one locked or protected file does not stop the
                // others from being deleted.
                try
                {
                    // Files written within the last hour are kept, so a test file that is still in
                    // use is not removed.
                    if (IoFile.GetLastWriteTime(file) < DateTime.Now.AddHours(-1))
                    {
                        IoFile.Delete(file);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Aufräumen fehlgeschlagen.", ex);
        }
        finally
        {
            Monitor.Exit(_housekeepingGate);
        }
    }

    /// <summary>
    /// "Local\" puts the mutex in the session namespace, so there is one instance per logged-in
    /// session rather than per machine.
    /// </summary>
    private const string MutexName = "Local\\SpeakLord.App";

    private Mutex? _mutex;
    /// <summary>
    /// True only when this process created the mutex or later acquired it. OnExit releases the
    /// mutex only in that case.
    /// </summary>
    private bool _ownsMutex;
    private ServiceProvider? _services;
    private IpcService? _ipc;
    private RecordingHudWindow? _hud;
    private SettingsWindow? _settingsWindow;
    private TrayService? _tray;
    private Timer? _housekeepingTimer;
    private bool _hotkeyRegistered;
    /// <summary>
    /// Once set, no later start-up notice is shown. Several earlier notices set it because they
    /// already tell the user the same thing.
    /// </summary>
    private bool _startupNoticeShown;
    /// <summary>
    /// Set during the first run in Compose and read only at the end of OnStartup, so the settings
    /// window opens after the first-run toast has been shown.
    /// </summary>
    private bool _openAiSetupOnStart;
    /// <summary>
    /// Signature of the last announced local-AI update set, used to drop repeats on later six-hour
    /// passes.
    /// </summary>
    private string? _announcedLocalAi;
    private UpdateService? _updates;
    /// <summary>
    /// State-and-version key of the last update toast. It is cleared whenever the user starts an
    /// update action, so the next state is always shown.
    /// </summary>
    private string? _announcedUpdate;
    /// <summary>
    /// Version whose download failure was already shown, so an unasked retry of the same version
    /// stays quiet.
    /// </summary>
    private string? _reportedUpdateFailure;
    /// <summary>
    /// Set by DownloadAndInstallUpdate and consumed by the Ready or download-Failed branch of
    /// OnUpdateStateChanged.
    /// </summary>
    private bool _installWhenReady;

    /// <summary>
    /// IPC and command-line commands of the form "import|" followed by a file path hand that file
    /// to the import page.
    /// </summary>
    internal const string ImportCommandPrefix = "import|";

    /// <summary>
    /// Builds the singleton container, then resolves the services in a set order. Theme and network
    /// mode come before anything that might go online. Event wiring comes before background checks,
    /// IPC and hotkey registration. First-run handling comes last. Any exception escapes to
    /// OnStartup, which logs it and may roll back an update.
    /// </summary>
    private void Compose()
    {
        var services = new ServiceCollection();
        // Singletons with factories are built only when first resolved. Types registered without a
        // factory get their constructor dependencies from this container.
        services.AddSingleton<StorageService>(_ => new StorageService());
        services.AddSingleton<HistoryStore>(_ => new HistoryStore());
        services.AddSingleton<OpenAiClientService>(_ => new OpenAiClientService());

        // Local AI needs the settings store.
        services.AddSingleton(provider => new LocalAiService(provider.GetRequiredService<StorageService>()));
        services.AddSingleton<AudioCaptureService>();
        services.AddSingleton<AudioProcessingService>();
        services.AddSingleton<AudioImportService>();
        services.AddSingleton<ClipboardContextService>();
        services.AddSingleton<MarkdownExportService>();
        services.AddSingleton<ChimeService>();
        services.AddSingleton<HotkeyService>();
        services.AddSingleton<SpeakerProfileStore>(_ => new SpeakerProfileStore());
        services.AddSingleton<SpeakerService>();
        services.AddSingleton<OrchestratorService>();
        services.AddSingleton(provider => new UpdateService(provider.GetRequiredService<StorageService>()));
        services.AddSingleton<TrayService>();
        services.AddSingleton<RecordingHudWindow>();

        _services = services.BuildServiceProvider();

        var storage = _services.GetRequiredService<StorageService>();

        ThemeService.Start(() => storage.Settings.Theme.GetValueOrDefault());
        // InvokeAsync moves the theme change onto the UI thread, whichever thread raises
        // SettingsChanged.
        storage.SettingsChanged += () => Dispatcher.InvokeAsync(
            () => ThemeService.Apply(storage.Settings.Theme.GetValueOrDefault()));

        // Load the offline setting (and offline.flag) before anything can contact a server.
        NetworkGuard.Configure(() => storage.Settings.OfflineMode);
        if (NetworkGuard.IsOffline)
        {
            Log.Info("Ohne Internet arbeiten"
                     + (NetworkGuard.ForcedByFile ? " (festgelegt durch offline.flag)." : "."));
        }

        var localAi = _services.GetRequiredService<LocalAiService>();
        // Gives the OpenAI client the local AI's PrepareAsync as a hook, and the orchestrator its
        // Preload. The two services stay connected only through these delegates.
        _services.GetRequiredService<OpenAiClientService>().PrepareEndpoint = localAi.PrepareAsync;
        var orchestrator = _services.GetRequiredService<OrchestratorService>();
        orchestrator.PreloadEndpoint = localAi.Preload;
        var hotkeys = _services.GetRequiredService<HotkeyService>();
        var capture = _services.GetRequiredService<AudioCaptureService>();
        _hud = _services.GetRequiredService<RecordingHudWindow>();

        // The orchestrator reports results and infos through this App, which implements INotifier
        // and turns them into toasts.
        orchestrator.Hud = _hud;
        orchestrator.Notifier = this;
        // Microphone levels go straight to the HUD. HUD buttons call orchestrator methods, and the
        // two retry buttons differ only in the flag passed to RetryCurrent.
        capture.LevelChanged += _hud.PushLevel;
        _hud.StopRequested += orchestrator.StopRecording;
        _hud.CancelRequested += orchestrator.RequestCancel;
        _hud.RetryRequested += () => orchestrator.RetryCurrent(false);
        _hud.RetryPricierRequested += () => orchestrator.RetryCurrent(true);
        _hud.EditDismissed += orchestrator.DismissEditContext;
        _hud.ModeSelected += orchestrator.SelectMode;
        _hud.SettingsRequested += () => ShowSettings(page: SettingsPages.Api);

        hotkeys.TogglePressed += () => orchestrator.Toggle(true);
        hotkeys.EscapePressed += orchestrator.RequestCancel;

        _tray = _services.GetRequiredService<TrayService>();
        _tray.SettingsRequested += () => ShowSettings();
        _tray.SetupAiRequested += () => ShowSettings(page: SettingsPages.Api);
        _tray.ImportRequested += BrowseImport;
        _tray.CopyLastResultRequested += CopyLastResult;
        _tray.ExitRequested += ExitApplication;
        _tray.UpdateRequested += InstallUpdateNow;
        _tray.UpdateDownloadRequested += DownloadAndInstallUpdate;
        _tray.UpdateCheckRequested += CheckForUpdatesByHand;

        _updates = _services.GetRequiredService<UpdateService>();
        // Update events can arrive on any thread, so they are marshalled to the dispatcher before
        // OnUpdateStateChanged touches the toast windows.
        _updates.Changed += () => Dispatcher.InvokeAsync(OnUpdateStateChanged);
        _updates.StartBackgroundChecks();
        StartLocalAiUpdateChecks(storage);

        _ipc = new IpcService();
        // IPC commands arrive from the server's own thread. HandleCommand always runs on the UI
        // thread.
        _ipc.CommandReceived += command => Dispatcher.InvokeAsync(() => HandleCommand(command));
        _ipc.StartServer();

        // The hotkey is registered after the event wiring above. A failure only produces a toast
        // that points to the General settings page.
        _hotkeyRegistered = hotkeys.TryRegister(storage.Settings.Hotkey, out string? hotkeyError);
        if (!_hotkeyRegistered)
        {
            _startupNoticeShown = true; // the conflict notice below says the same thing at least as well
            ShowInfo("Tastenkombination nicht verfügbar", hotkeyError +
                     " Bitte in den Einstellungen eine andere Kombination wählen.", settingsPage: SettingsPages.General);
        }

        var speakerProfiles = _services.GetRequiredService<SpeakerProfileStore>();
        // Recovery of orphaned recordings runs before the first housekeeping pass on the same
        // background thread, so the purge never races with recovery.
        _ = Task.Run(() =>
        {
            orchestrator.RecoverOrphanedRecordings();
            RunHousekeeping(orchestrator, speakerProfiles, storage);
        });
        _housekeepingTimer = new Timer(
            _ => RunHousekeeping(orchestrator, speakerProfiles, storage),
            null, HousekeepingInterval, HousekeepingInterval);

        // A settings load warning cancels the first-run setup window and the tray toast. OnStartup
        // later shows the settings warning instead.
        bool firstRunBlockedBySettingsProblem = storage.LoadWarning is not null;
        if (firstRunBlockedBySettingsProblem)
        {
            _startupNoticeShown = true; // the settings warning below covers it more concretely
        }

        if (!storage.Settings.FirstRunCompleted)
        {
            // The first-run flag is saved at once, so a crash later in start-up does not repeat
            // the first-run flow on the next launch.
            storage.Settings.FirstRunCompleted = true;
            storage.SaveSettings();

            _openAiSetupOnStart = !firstRunBlockedBySettingsProblem && AiSetup.IsNeeded(storage.Settings);
            // The first-run toast needs a working hotkey and readable settings, because it tells
            // the user to press that hotkey. Its text changes when no AI is set up yet.
            if (_hotkeyRegistered && !firstRunBlockedBySettingsProblem)
            {
                _startupNoticeShown = true;
                ToastWindow.Show(
                    "SpeakLord läuft im System-Tray",
                    _openAiSetupOnStart
                        ? $"Mit {storage.Settings.Hotkey} startest und stoppst du die Aufnahme – sobald eine KI eingerichtet " +
                          "ist. Das geht gleich hier im Fenster: online mit API-Key oder offline auf diesem PC."
                        : $"Mit {storage.Settings.Hotkey} startest und stoppst du die Aufnahme.",
                    TimeSpan.FromSeconds(20),
                    ("Einstellungen öffnen", true, new Action(() => ShowSettings(page: SettingsPages.Api))));
            }
        }
    }

    /// <summary>
    /// Checks for newer local-AI models (STT and text-polish) in the background. Every few hours,
    /// not just once: a long-running instance shall find a new version on its own, without a restart.
    /// </summary>
    private void StartLocalAiUpdateChecks(StorageService storage)
    {
        // Fire-and-forget loop on the thread pool: a two-minute start delay, then one check every
        // six hours. A failed check is logged and the loop keeps going.
        _ = Task.Run(async () =>
        {
            // Give the app a moment to start (catalog + network are not free).
            await Task.Delay(TimeSpan.FromMinutes(2)).ConfigureAwait(false);
            while (_services is not null)
            {
                try
                {
                    await CheckLocalAiUpdatesAsync(storage).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Warn("Prüfung auf neue Fassungen der lokalen KI fehlgeschlagen: " + ex.Message);
                }

                await Task.Delay(TimeSpan.FromHours(6)).ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Returns early when updates are off, the app is offline, neither the STT nor the LLM choice
    /// is a local role, or no local model is installed. Only then does it load the catalog and plan
    /// updates against the installed versions.
    /// </summary>
    private async Task CheckLocalAiUpdatesAsync(StorageService storage)
    {
        AppSettings settings = storage.Settings;
        if (settings.UpdateMode == UpdateMode.Off || NetworkGuard.IsOffline)
        {
            return;
        }
        // Only local AI the user actually chose matters here – cloud choices stay silent.
        if (LocalAi.RoleOf(settings.Stt) is null && LocalAi.RoleOf(settings.Llm) is null)
        {
            return;
        }

        LocalAiLayout layout = LocalAiLayout.Resolve();
        Dictionary<string, string> installed = LocalAiInstaller.LoadInstalled(layout);
        if (installed.Count == 0)
        {
            return; // nothing local is installed at all
        }

        // The one-minute token bounds the catalog download. A timeout surfaces as an exception
        // that the calling loop logs.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(1));
        var catalog = await LocalAiInstaller.Create().LoadCatalogAsync(LocalAiInstaller.CatalogUrl, cts.Token)
                                            .ConfigureAwait(false);
        // Plan compares the catalog with the installed item versions and the app version. A null
        // message from DescribeUpdates means nothing is worth announcing.
        List<CatalogItem> updates = LocalAiInstaller.Plan(catalog, installed, [], UpdateService.InstalledVersion);
        string? message = LocalAiInstaller.DescribeUpdates(updates);
        if (message is null)
        {
            return;
        }

        // Announce each offered set of updates once, not on every 6-hour pass.
        string signature = string.Join(",", updates.Select(i => i.Id + "@" + i.Version));
        if (signature == _announcedLocalAi)
        {
            return;
        }

        _announcedLocalAi = signature;
        Log.Info("Neue Fassungen der lokalen KI: " + signature);
        // This method runs on a pool thread, so the toast is shown through the dispatcher.
        await Dispatcher.InvokeAsync(() => ToastWindow.Show(
            "Neue Fassung der lokalen KI",
            message,
            TimeSpan.FromSeconds(25),
            ("Einstellungen öffnen", true, new Action(() => ShowSettings(page: SettingsPages.Api))),
            ("Später", false, () => { })));
    }

    /// <summary>Announces the update state (available, ready, download failed) once per state and version.</summary>
    private void OnUpdateStateChanged()
    {
        // Needs both the update service and a latest manifest. Without a known version there is
        // nothing to announce.
        if (_updates is not { Latest: { } latest } updates)
        {
            return;
        }

        // For example "Ready:1.4.0". The same state for the same version is announced once, but
        // Ready after Available for that version is new and shown.
        string key = $"{updates.State}:{latest.Version}";
        if (key == _announcedUpdate)
        {
            return;
        }

        string notes = string.IsNullOrWhiteSpace(latest.Notes) ? string.Empty : TextUtil.Truncate(latest.Notes, 160);
        switch (updates.State)
        {
            // The Ready case with _installWhenReady comes first, so a download the user asked for
            // installs at once instead of asking again.
            case UpdateState.Ready when _installWhenReady:
                // The user already asked for this: do not immediately repeat the question.
                _announcedUpdate = key;
                _installWhenReady = false;
                InstallUpdateNow();
                break;
            case UpdateState.Ready:
                _announcedUpdate = key;
                ToastWindow.Show(
                    $"Update auf Version {latest.Version} ist bereit",
                    UpdateReadyMessage(notes),
                    TimeSpan.FromSeconds(25),
                    ("Jetzt neu starten", true, InstallUpdateNow),
                    ("Später", false, () => { }));
                break;
            // Available is shown only in Notify mode. In other modes the key is not recorded, so a
            // later announcement of the same version is not blocked.
            case UpdateState.Available when _services?.GetService<StorageService>()?.Settings.UpdateMode
                                            == UpdateMode.Notify:
                _announcedUpdate = key;
                ToastWindow.Show(
                    $"Version {latest.Version} ist verfügbar",
                    notes,
                    TimeSpan.FromSeconds(25),
                    ("Herunterladen und installieren", true, DownloadAndInstallUpdate),
                    ("Später", false, () => { }));
                break;
            // Only download failures are toasted here. Check failures and the other states fall
            // through without recording a key.
            case UpdateState.Failed when updates.Failure == UpdateFailure.Download:
                _announcedUpdate = key;
                bool userWaitsForInstall = _installWhenReady;
                _installWhenReady = false;
                // A user waiting for the install always sees the failure. Otherwise each failing
                // version is reported once per run, because _reportedUpdateFailure survives later
                // state changes.
                if (userWaitsForInstall || _reportedUpdateFailure != latest.Version)
                {
                    _reportedUpdateFailure = latest.Version;
                    ToastWindow.Show(
                        $"Update auf Version {latest.Version} nicht möglich",
                        updates.LastError ?? string.Empty,
                        TimeSpan.FromSeconds(25),
                        ("Einstellungen öffnen", true, new Action(() => ShowSettings(page: SettingsPages.General))));
                }

                break;
        }
    }

    /// <summary>User text of the "Update ready" toast (<see cref="OnUpdateStateChanged"/>).</summary>
    internal static string UpdateReadyMessage(string notes)
        => string.IsNullOrWhiteSpace(notes)
            ? "Es wird beim nächsten Start von SpeakLord installiert."
            : "Es wird beim nächsten Start von SpeakLord installiert. " + notes.Trim();

    /// <summary>Manual check – unlike the background check this reports "no update found".</summary>
    private async void CheckForUpdatesByHand()
    {
        if (_updates is null)
        {
            return;
        }
        _announcedUpdate = null; // the user asked already: the result has to be shown, not deduplicated

        // async void: the await returns to the UI thread, so the toasts below are shown there.
        await _updates.CheckAsync(manual: true);
        switch (_updates.State)
        {
            case UpdateState.UpToDate:
                ToastWindow.Show("SpeakLord ist aktuell",
                    $"Installiert ist die neueste Version ({_updates.CurrentVersion}).",
                    TimeSpan.FromSeconds(6));
                break;
            case UpdateState.Failed when _updates.Failure == UpdateFailure.Check:
                ToastWindow.Show("Update-Prüfung nicht möglich",
                    _updates.LastError ?? "Der Update-Server ist nicht erreichbar.",
                    TimeSpan.FromSeconds(12));
                break;
            case UpdateState.Unknown when NetworkGuard.IsOffline:
                ToastWindow.Show("Keine Update-Prüfung", "„Ohne Internet arbeiten“ ist eingeschaltet.",
                    TimeSpan.FromSeconds(8));
                break;
            // In Notify mode no toast is shown here; that case is the one OnUpdateStateChanged
            // announces. Every other mode gets the forced toast.
            case UpdateState.Available
                when _services?.GetService<StorageService>()?.Settings.UpdateMode is not UpdateMode.Notify:
                // A manual check has to say so, even in the "Only check" mode: without it the
                // menu item would look dead (and in silent/auto mode nothing would appear).
                OnUpdateStateChangedForced();
                break;
        }
    }

    /// <summary>Shows the available-update toast although the deduplication would suppress it.</summary>
    private void OnUpdateStateChangedForced()
    {
        UpdateManifest? latest = _updates?.Latest;
        if (latest is null)
        {
            return;
        }

        _announcedUpdate = $"{_updates!.State}:{latest.Version}";
        ToastWindow.Show(
            $"Version {latest.Version} ist verfügbar",
            string.IsNullOrWhiteSpace(latest.Notes) ? string.Empty : TextUtil.Truncate(latest.Notes, 160),
            TimeSpan.FromSeconds(25),
            ("Herunterladen und installieren", true, DownloadAndInstallUpdate),
            ("Später", false, () => { }));
    }

    /// <summary>Tray/toast action: fetch the update and install it as soon as it is ready.</summary>
    public void DownloadAndInstallUpdate()
    {
        if (_updates is null)
        {
            return;
        }
        // The user asked, so install as soon as the download is ready.
        _installWhenReady = true;
        _announcedUpdate = null; // the user initiated this: show every step, no deduplication
        // The download runs fire-and-forget. Its progress reaches the user through the Changed
        // event and OnUpdateStateChanged.
        _ = _updates.DownloadAsync();
    }

    /// <summary>Tray/toast action: install the fetched update and restart now.</summary>
    public void InstallUpdateNow()
    {
        if (_updates is null)
        {
            return;
        }
        // Installing means exiting, so it is refused while the orchestrator is recording or
        // processing. The user is told the update waits for the next start.
        if (_services?.GetService<OrchestratorService>()?.State is AppState.Recording or AppState.Processing)
        {
            ShowInfo("Update wartet", "SpeakLord nimmt gerade auf oder verarbeitet noch. Das Update wird beim nächsten Start installiert.");
            return;
        }
        // On success the process exits through ExitApplication. On failure the error text, or a
        // generic text when it is empty, is shown and the app keeps running.
        if (!_updates.InstallStaged(out string error))
        {
            ShowInfo("Update nicht installiert",
                (error.Length > 0 ? error : "Die neue Version konnte nicht eingerichtet werden.") +
                " SpeakLord läuft unverändert weiter.", settingsPage: SettingsPages.General);
            return;
        }
        ExitApplication();
    }

    /// <summary>
    /// Runs on the UI thread for commands forwarded by a second instance. The import prefix is
    /// tested first because its payload is an arbitrary path.
    /// </summary>
    private void HandleCommand(string command)
    {
        var orchestrator = _services?.GetService<OrchestratorService>();
        if (command.StartsWith(ImportCommandPrefix, StringComparison.Ordinal))
        {
            // A second instance hands a file over.
            StartImport(command[ImportCommandPrefix.Length..]);
            return;
        }

        switch (command)
        {
            case "toggle":
                orchestrator?.Toggle(captureTarget: true);
                return;
            case "meeting":
                orchestrator?.StartMeeting();
                return;
            case "cancel":
                orchestrator?.RequestCancel();
                return;
            case "exit":
                ExitApplication();
                return;
            case "menu":
                _tray?.ToggleMenu();
                return;
            case "micdrop":
                MicDrop();
                return;
            default:
                // Any other command opens settings. "settings:3" opens page 3, while "settings" or
                // an unrecognised command opens the window on its current page, because page stays
                // null.
                TryParseSettingsCommand(command, out var page);
                ShowSettings(page);
                break;
        }
    }

    /// <summary>
    /// Writes a plan of all local data (with the Markdown protocols if asked) for the deletion
    /// helper, starts the helper and exits, so nothing is in use while it deletes.
    /// </summary>
    private void WipeAllData(bool includeMarkdown)
    {
        // Everything up to launching the helper sits inside the try. Any failure returns with
        // nothing deleted and the app still running, and only a launched helper is followed by
        // ExitApplication.
        try
        {
            if (_services!.GetRequiredService<OrchestratorService>().State is AppState.Recording
                or AppState.Processing)
            {
                MessageBox.Show("Es läuft gerade eine Aufnahme oder Verarbeitung. Bitte erst abwarten oder abbrechen.",
                    "Alle lokalen Daten löschen", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The plan gets the data and local-AI roots, this process's id, optional Markdown
            // files from the history, and the executable path. RunDataWipe shows that path to the
            // user afterwards.
            var plan = DataWipe.CreatePlan(AppPaths.DataDir, LocalAiLayout.Resolve().Root);
            plan.ProcessId = Environment.ProcessId;
            plan.Files = includeMarkdown
                ? [.. _services.GetRequiredService<HistoryStore>().GetMarkdownPaths()]
                : new List<string>();

            plan.ExecutablePath = AppPaths.ExecutablePath;

            Log.Info($"Alle lokalen Daten löschen: {plan.Directories.Count} Ordner"
                     + (plan.SharedDataDirectory is null && plan.SharedLocalAiDirectory is null
                         ? string.Empty
                         : " (+ eigene Dateien in vorgegebenen Ordnern)")
                     + $", {plan.Files.Count} Markdown-Dateien.");
            DataWipe.Launch(DataWipe.WritePlan(plan));
        }
        catch (Exception ex)
        {
            Log.Error("Löschen aller Daten ließ sich nicht starten.", ex);
            MessageBox.Show("Das Löschen ließ sich nicht starten: " + ex.Message + "\n\nEs wurde nichts gelöscht.",
                "Alle lokalen Daten löschen", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ExitApplication();
    }

    /// <summary>
    /// Runs in the deletion helper (`--wipe-data &lt;plan&gt;`): no tray icon, no services – just remove
    /// everything and tell the user where the program file is, if it stayed behind.
    /// </summary>
    private void RunDataWipe(string planFile)
    {
        // Runs instead of the normal start. Exit code 1 means the plan was missing, 2 means some
        // paths could not be removed and 0 means everything was deleted.
        WipePlan? plan = DataWipe.ReadPlan(planFile);
        if (plan is null)
        {
            MessageBox.Show("Die Liste der zu löschenden Daten fehlt – es wurde nichts gelöscht.",
                "SpeakLord", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown(exitCode: 1);
            return;
        }

        WipeResult result = DataWipe.Run(plan);
        try
        {
            // The plan file is removed after the run, and a failure to delete it is ignored.
            IoFile.Delete(planFile);
        }
        catch
        {
        }

        // At most eight failed paths are listed. With ten failures the message shows eight lines
        // and then an ellipsis.
        string message = result.Failed.Count == 0
            ? "Alle lokalen Daten von SpeakLord sind gelöscht."
            : "Fast alles ist gelöscht. Diese Teile ließen sich nicht entfernen (vielleicht noch geöffnet) – " +
              "du kannst sie von Hand löschen:\n\n" + string.Join("\n", result.Failed.Take(8)) +
              (result.Failed.Count > 8 ? "\n…" : string.Empty);
        string? executable = plan.ExecutablePath;
        if (executable is not null)
        {
            message += "\n\nDie Programmdatei liegt noch hier:\n" + executable +
                       "\n\nWenn du SpeakLord nicht mehr brauchst, lösch sie einfach. Startest du sie wieder, beginnt " +
                       "SpeakLord wie beim ersten Mal.\n\nOrdner mit der Programmdatei jetzt öffnen?";
        }

        // The Yes/No question about opening the folder is asked only when an executable path is
        // known. Explorer's /select argument highlights that file.
        MessageBoxButton buttons = executable is null ? MessageBoxButton.OK : MessageBoxButton.YesNo;
        MessageBoxImage icon = result.Failed.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning;
        if (MessageBox.Show(message, "SpeakLord – Daten gelöscht", buttons, icon) == MessageBoxResult.Yes
            && executable is not null)
        {
            try
            {
                Process.Start("explorer.exe", $"/select,\"{executable}\"");
            }
            catch
            {
            }
        }

        Shutdown(exitCode: result.Failed.Count == 0 ? 0 : 2);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The deletion helper: no services, no mutex – just remove everything and tell the user.
        if (e.Args.Length >= 2 && e.Args[0] == DataWipe.Argument)
        {
            RunDataWipe(e.Args[1]);
            return;
        }

        string? command = CommandLine.ParseCommand(e.Args);
        string? afterUpdate = ArgumentValue(e.Args, UpdateService.AfterUpdateArgument);
        string? updateFailed = ArgumentValue(e.Args, UpdateService.UpdateFailedArgument);
        bool updateRelaunch = afterUpdate is not null || updateFailed is not null;

        // After an update the previous instance may still hold the mutex for a moment: wait for it.
        // Normal starts stay strict and hand their command to the running instance.
        _mutex = new Mutex(true, MutexName, out _ownsMutex);
        // Only a relaunch after an update waits, up to 20 seconds, for the exiting instance to let
        // go. An AbandonedMutexException still grants ownership, because the previous owner ended
        // without releasing it.
        if (!_ownsMutex && updateRelaunch)
        {
            try
            {
                _ownsMutex = _mutex.WaitOne(TimeSpan.FromSeconds(20));
            }
            catch (AbandonedMutexException)
            {
                _ownsMutex = true;
            }
        }

        if (!_ownsMutex)
        {
            // A non-owning instance forwards its command, or "settings" when it has none, to the
            // running instance and exits.
            IpcService.Send(command ?? "settings", timeoutMs: 2000);
            Shutdown();
            return;
        }

        // These commands only act on a running instance. When this process is the first, there is
        // nothing to exit, cancel or show.
        if (command is "exit" or "cancel" or "menu")
        {
            Shutdown();
            return;
        }

        // Before anything else: install a finished update and step out so the installed file gets replaced.
        if (!updateRelaunch)
        {
            // The original arguments are re-quoted so the command reaches the relaunched process
            // unchanged. A true result means the new file takes over, so this instance stops.
            if (UpdateService.InstallStagedAtStartup(string.Join(' ', e.Args.Select(CommandLine.QuoteArgument)), out string failedVersion))
            {
                Shutdown();
                return;
            }
            // A --update-failed argument on the command line wins over the version reported by the
            // staged install.
            if (updateFailed is null)
            {
                updateFailed = failedVersion;
            }
        }

        // Captured once: the file that was started is the one completion or rollback work on.
        string installedExePath = AppPaths.ExecutablePath;

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log.Error("Unbehandelte Ausnahme (AppDomain).", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error("Unbeobachtete Task-Ausnahme.", args.Exception);
            args.SetObserved();
        };

        try
        {
            Log.Info($"SpeakLord startet (Datenordner: {AppPaths.DataDir}, portable: {AppPaths.IsPortable}).");
            Compose();
        }
        catch (Exception ex)
        {
            Log.Error("Start fehlgeschlagen.", ex);

            // A settings file that could not be read is no reason to roll back: the previous
            // version would meet the same file.
            Exception? settingsFailure = ex;
            // Walks the InnerException chain. If an outer exception wraps a
            // SettingsFileUnavailableException, the walk finds it, the update is not rolled back
            // and the user sees the settings message.
            while (settingsFailure is not null and not SettingsFileUnavailableException)
            {
                settingsFailure = settingsFailure.InnerException;
            }
            if (afterUpdate is not null && settingsFailure is null
                && UpdateService.RollBack(installedExePath))
            {
                // The new version failed to start and the previous files are back: this instance ends.
                Log.Info("Zurückgerollt – diese Instanz beendet sich.");
                // Ends the process at once with code 1 and skips the normal WPF shutdown path,
                // after the previous files are back.
                NativeMethods.TerminateProcess(NativeMethods.GetCurrentProcess(), 1);
                return;
            }

            MessageBox.Show("SpeakLord konnte nicht gestartet werden:\n\n" + (settingsFailure ?? ex).Message,
                "SpeakLord", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(exitCode: 1);
            return;
        }

        var startupStorage = _services!.GetRequiredService<StorageService>();
        // Built only if no earlier notice covered start-up. Its summary is also added to the
        // after-update toast.
        StartupNotice? startupNotice = _startupNoticeShown
            ? null
            : StartupNotices.Build(startupStorage.Settings, startupStorage.GetActiveMode(),
                _hotkeyRegistered, command, NetworkGuard.IsOffline);
        string startupWarning = startupNotice is null ? string.Empty : " " + startupNotice.Summary;

        // A successful start is the proof that the new files run on this machine, not merely that
        // the stage could be switched. Only then do their announcements and old data disappear.
        if (afterUpdate is not null)
        {
            Log.Info($"Update abgeschlossen: {afterUpdate} → {UpdateService.InstalledVersion}.");
            // CompleteUpdate runs in the background with the path captured before Compose. The
            // settings record the new version and time, and a failure there is only logged.
            _ = Task.Run(() => UpdateService.CompleteUpdate(installedExePath));
            try
            {
                startupStorage.Settings.UpdatedToVersion = UpdateService.InstalledVersion.ToString(3);
                startupStorage.Settings.UpdatedAt = DateTime.Now;
                startupStorage.SaveSettings();
            }
            catch (Exception ex)
            {
                Log.Warn("Das Update ließ sich in den Einstellungen nicht vermerken.", ex);
            }
        }
        // Autostart repair runs on every normal start, so an entry pointing to an older file is
        // moved to the current one.
        _ = Task.Run(() =>
        {
            if (Autostart.Repair())
            {
                Log.Info("Autostart-Eintrag auf die aktuelle Programmdatei umgestellt.");
            }
        });
        if (afterUpdate is not null)
        {
            _startupNoticeShown = true;
            ToastWindow.Show($"SpeakLord wurde auf Version {UpdateService.InstalledVersion} aktualisiert",
                $"Vorher: Version {afterUpdate}." + startupWarning,
                TimeSpan.FromSeconds(10),
                ("Was ist neu?", true, new Action(() => ReleaseNotesWindow.Open(null, startupStorage))));
        }
        else if (updateFailed is not null)
        {
            _startupNoticeShown = true;
            Log.Warn($"Update auf {updateFailed} ließ sich nicht starten – zurück auf {UpdateService.InstalledVersion}.");
            _ = Task.Run(UpdateService.DiscardFailedExecutable);
            ToastWindow.Show("Update zurückgenommen",
                $"Version {updateFailed} ließ sich auf diesem Rechner nicht starten. SpeakLord läuft weiter in Version " +
                $"{UpdateService.InstalledVersion}; diese Version wird nicht erneut automatisch installiert.",
                TimeSpan.FromSeconds(20));
        }

        // The start-up notice says whether everything needed is set up.
        if (startupNotice is not null && !_startupNoticeShown)
        {
            Log.Info(startupNotice.Ready
                ? "Start abgeschlossen: bereit."
                : "Start abgeschlossen: noch nicht einsatzbereit (" + startupNotice.Summary + ")");
            if (startupNotice.SettingsPage is { } noticePage)
            {
                ToastWindow.Show(startupNotice.Title, startupNotice.Message, startupNotice.Duration,
                    ("Einstellungen öffnen", true, new Action(() => ShowSettings(noticePage))));
            }
            else
            {
                ToastWindow.Show(startupNotice.Title, startupNotice.Message, startupNotice.Duration);
            }
        }

        // After everything else: this notice belongs to the user's own settings file and must not
        // be hidden behind the (short-lived) start-up toast.
        if (startupStorage.LoadWarning is { } settingsWarning)
        {
            // A reset opens the API page; a mere load warning opens the modes page.
            int resetPage = startupStorage.SettingsWereReset ? SettingsPages.Api : SettingsPages.Modes;
            // Shown last so it stays visible, and it mentions a taken hotkey, because the hotkey
            // toast was suppressed when the settings had a problem.
            ToastWindow.Show("Einstellungen zurückgesetzt",
                settingsWarning + (_hotkeyRegistered ? string.Empty : " Außerdem ist die Tastenkombination belegt."),
                TimeSpan.FromSeconds(40),
                ("Einstellungen öffnen", true, new Action(() => ShowSettings(resetPage))),
                ("Ordner öffnen", false, new Action(() => TrayService.OpenFolder(AppPaths.DataDir))));
        }

        // An import started this second instance - the user did not ask for a recording.
        if (command is not null && command.StartsWith(ImportCommandPrefix, StringComparison.Ordinal))
        {
            StartImport(command[ImportCommandPrefix.Length..]);
            return;
        }

        // Otherwise "SpeakLord.exe settings:N" would open the window and start a recording with it.
        if (TryParseSettingsCommand(command, out var page))
        {
            ShowSettings(page);
            return;
        }

        // Deferred so the first-run notice (see Compose) has a chance to be read first.
        if (_openAiSetupOnStart && command is null)
        {
            ShowSettings(page: SettingsPages.Api);
            return;
        }

        if (command == "micdrop")
        {
            MicDrop();
            return;
        }

        if (command == "meeting")
        {
            _services!.GetRequiredService<OrchestratorService>().StartMeeting();
            return;
        }

        if (command == "toggle")
        {
            _services!.GetRequiredService<OrchestratorService>().Toggle(captureTarget: true);
        }
    }

    /// <summary>
    /// First <paramref name="name"/> argument and what follows it – an empty string when the
    /// switch is last; null when it is absent.
    /// </summary>
    private static string? ArgumentValue(string[] args, string name)
    {
        // Case-insensitive search for the first match. For example, with ["--x", "1.2"] it returns
        // "1.2", and with ["--x"] alone it returns an empty string.
        int index = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return null;
        }
        return index + 1 < args.Length ? args[index + 1] : string.Empty;
    }

    /// <summary>
    /// True for any command that starts with "settings". The page is set only when an integer
    /// follows a colon, so "settings:abc" still returns true with a null page.
    /// </summary>
    private static bool TryParseSettingsCommand(string? command, out int? page)
    {
        page = null;
        if (command is null || !command.StartsWith("settings", StringComparison.Ordinal))
        {
            return false;
        }
        int colon = command.IndexOf(':');
        if (colon > 0 && int.TryParse(command[(colon + 1)..], out int parsedPage))
        {
            page = parsedPage;
        }
        return true;
    }

    /// <summary>
    /// Keeps a single settings window. It is created on first use with its handlers attached once,
    /// and the Closed handler clears the field so the next call builds a new window.
    /// </summary>
    private void ShowSettings(int? page = null)
    {
        if (_services is null)
        {
            return;
        }
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow(
                _services.GetRequiredService<StorageService>(),
                _services.GetRequiredService<HistoryStore>(),
                _services.GetRequiredService<OrchestratorService>(),
                _services.GetRequiredService<OpenAiClientService>(),
                _services.GetRequiredService<HotkeyService>(),
                _services.GetRequiredService<SpeakerService>(),
                _services.GetRequiredService<UpdateService>(),
                _services.GetRequiredService<LocalAiService>(),
                _services.GetRequiredService<ChimeService>());
            _settingsWindow.EasterEggRequested += MicDrop;
            _settingsWindow.UpdateInstallRequested += InstallUpdateNow;
            _settingsWindow.UpdateDownloadRequested += DownloadAndInstallUpdate;
            _settingsWindow.WipeDataRequested += WipeAllData;
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        }
        if (page is { } p)
        {
            _settingsWindow.ShowPage(p);
        }
        // A minimized window is restored before Show and Activate, otherwise activation would
        // leave it on the taskbar.
        if (_settingsWindow.WindowState == WindowState.Minimized)
        {
            _settingsWindow.WindowState = WindowState.Normal;
        }
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    /// <summary>Tray "Datei importieren…": the file picker lives in the settings window ("Import" page).</summary>
    private void BrowseImport()
    {
        ShowSettings(page: SettingsPages.Import);
        // The null-conditional call covers the case where ShowSettings returned early because the
        // container does not exist yet.
        _settingsWindow?.BrowseImportFile();
    }

    private void StartImport(string path)
    {
        ShowSettings(page: SettingsPages.Import);
        _settingsWindow?.StartImport(path);
    }

    /// <summary>
    /// Builds up to three context actions. Only the first one added is primary, because the flag
    /// tests actions.Count == 0. Values are copied to locals so the lambdas do not keep the record.
    /// </summary>
    public void ShowResult(SessionRecord record, string title, string message, int unnamedSpeakers = 0)
    {
        var actions = new List<(string Text, bool Primary, Action Run)>();
        if (unnamedSpeakers > 0)
        {
            long recordId = record.Id;
            actions.Add(("Namen zuweisen", true, () =>
            {
                ShowSettings(page: SettingsPages.History);
                _settingsWindow?.ShowRecordInHistory(recordId, showSpeakers: true);
            }));
        }
        if (!string.IsNullOrEmpty(record.MarkdownPath) && IoFile.Exists(record.MarkdownPath))
        {
            string path = record.MarkdownPath;
            actions.Add(("Markdown öffnen", actions.Count == 0, () =>
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })));
        }
        if (!string.IsNullOrEmpty(record.ResultText))
        {
            string text = record.ResultText;
            actions.Add(("Ergebnis kopieren", actions.Count == 0,
                () => ClipboardContextService.CopyToClipboard(text)));
        }
        // Pads to at least two buttons. With only a result text the toast shows "copy" (primary)
        // and "history", and with nothing at all it shows "history" alone as primary.
        if (actions.Count < 2)
        {
            actions.Add(("Verlauf öffnen", actions.Count == 0, () => ShowSettings(page: SettingsPages.History)));
        }
        ToastWindow.Show(title, message,
            TimeSpan.FromSeconds(unnamedSpeakers > 0 ? 30 : 14), actions.ToArray());
    }

    /// <summary>
    /// A toast with a settings button stays 12 seconds, a plain one 8 seconds.
    /// </summary>
    public void ShowInfo(string title, string message, int? settingsPage = null)
    {
        if (settingsPage is { } page)
        {
            ToastWindow.Show(title, message, TimeSpan.FromSeconds(12),
                ("Einstellungen öffnen", true, new Action(() => ShowSettings(page))));
        }
        else
        {
            ToastWindow.Show(title, message, TimeSpan.FromSeconds(8));
        }
    }

    /// <summary>Offers to download the missing speaker-recognition models.</summary>
    public void ShowSpeakerModelsMissing(string title, string message)
        => ToastWindow.Show(title, message, TimeSpan.FromSeconds(25),
            ("Jetzt herunterladen", true, new Action(() =>
            {
                ShowSettings(page: SettingsPages.Api);
                _settingsWindow?.StartSpeakerModelDownload();
            })),
            ("Später", false, () => { }));


    /// <summary>
    /// Does nothing before the container exists. The animation borrows the chime service for its
    /// sound.
    /// </summary>
    public void MicDrop()
    {
        if (_services is null)
        {
            return;
        }

        MicDropWindow.Play(_services.GetRequiredService<ChimeService>());
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("Unbehandelte Ausnahme im UI-Thread.", e.Exception);
        // Marking the exception handled keeps the tray process alive. The toast call has its own
        // try, so a failing toast cannot raise a second unhandled exception.
        e.Handled = true; // keep the tray process alive
        try
        {
            ToastWindow.Show("Unerwarteter Fehler", e.Exception.Message, TimeSpan.FromSeconds(10));
        }
        catch
        {
        }
    }

    /// <summary>Tray "Letztes Ergebnis kopieren": puts the newest history result on the clipboard again.</summary>
    private void CopyLastResult()
    {
        try
        {
            string? latest = _services?.GetRequiredService<HistoryStore>().GetLatestResultText();
            if (string.IsNullOrEmpty(latest))
            {
                ToastWindow.Show("Noch kein Ergebnis", "Im Verlauf gibt es noch kein fertiges Ergebnis.",
                    TimeSpan.FromSeconds(5));
                return;
            }
            // A false result is reported as the clipboard being locked by another program, and the
            // user is asked to try again.
            if (ClipboardContextService.CopyToClipboard(latest))
            {
                ToastWindow.Show("Letztes Ergebnis kopiert", "Mit Strg+V fügst du es ein.",
                    TimeSpan.FromSeconds(4));
            }
            else
            {
                ToastWindow.Show("Zwischenablage belegt",
                    "Ein anderes Programm sperrt gerade die Zwischenablage. Bitte gleich noch einmal versuchen.",
                    TimeSpan.FromSeconds(6));
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Letztes Ergebnis konnte nicht kopiert werden.", ex);
        }
    }

    /// <summary>
    /// Closes toasts and windows, then disposes the tray, the IPC server and the container, which
    /// disposes the disposable singletons it created. Shutdown is outside the try, so it still runs
    /// when cleanup throws.
    /// </summary>
    private void ExitApplication()
    {
        Log.Info("SpeakLord wird beendet.");
        ThemeService.Stop();

        try
        {
            ToastWindow.CloseCurrent();
            MicDropWindow.CloseCurrent();
            _settingsWindow?.Close();
            _hud?.ForceClose();
            _tray?.Dispose();
            _ipc?.Dispose();
            _services?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Warn("Fehler beim Aufräumen.", ex);
        }

        Shutdown();
    }

    /// <summary>
    /// Stops the housekeeping timer. The mutex is released only when owned, because releasing an
    /// unowned mutex throws; any release error is ignored before the handle is disposed.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _housekeepingTimer?.Dispose();
        if (_ownsMutex)
        {
            try
            {
                _mutex?.ReleaseMutex();
            }
            catch
            {
            }
        }
        _mutex?.Dispose();
        base.OnExit(e);
    }
}
