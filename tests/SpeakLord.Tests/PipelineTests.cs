/*
 * Runs the orchestrator's history jobs end to end: re-transcribing, retrying and reprocessing
 * saved entries, remembering the mode before meeting mode, purging audio, recovering recordings
 * left by a crash, and resuming a chunked transcription from its checkpoint. Compose builds the
 * orchestrator from real services with fresh data and export folders on each call, points both STT
 * and LLM at the AiStandIn fixture and removes retry delays. All tests share one history database
 * file. Screen records what the orchestrator shows so tests can check errors, results and mode
 * changes.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Services;
using SpeakLord.Speakers;

namespace SpeakLord.Tests;

/// <summary>
/// The orchestrator's history jobs, with OrchestratorService built from the same services as
/// App.Compose builds it, against the stand-in server. The tests of this class share one history
/// database and run one after another.
/// </summary>
public class PipelineTests(AiStandIn aiStandIn) : IClassFixture<AiStandIn>
{
    // App.Compose uses AppPaths.HistoryDb and the data folder's settings; own ones keep the test
    // classes, which share the data folder, out of each other's purges and settings.
    private static readonly string Db = Path.Combine(TestEnvironment.NewFolder(), "history.db");

    private readonly Screen _screen = new();
    /// <summary>
    /// These three fields are set by Compose, so each test calls Compose before using them.
    /// </summary>
    private StorageService _storage = null!;
    private HistoryStore _history = null!;
    private string _dataDir = null!;

    /// <summary>
    /// Each call replaces storage, data folder and history, which the test then uses directly to
    /// seed and inspect entries.
    /// </summary>
    private OrchestratorService Compose()
    {
        _storage = new StorageService(_dataDir = TestEnvironment.NewFolder());
        var s = _storage.Settings;
        // Both endpoint configs get the custom preset, the fixture URL and their model in one
        // tuple assignment.
        foreach (var (config, model) in new (ApiEndpointConfig, string)[] { (s.Stt, "whisper-1"), (s.Llm, "gpt-4o-mini") })
            (config.ProviderPreset, config.BaseUrl, config.ModelName) = ("custom", aiStandIn.BaseUrl, model);
        s.ExportDirectory = TestEnvironment.NewFolder();
        s.Audio.PlaySounds = false;
        _history = new HistoryStore(Db);
        // Zero retry and round delays keep failing requests from slowing the tests down.
        var api = new OpenAiClientService { RetryDelay = _ => TimeSpan.Zero, RoundDelay = (_, _) => TimeSpan.Zero };
        // ChimeService builds SoundPlayers (WinMM) in its constructor, which throw on this machine.
        // With sounds switched off it never touches them, so an instance without them stands in.
        var chimes = (ChimeService)RuntimeHelpers.GetUninitializedObject(typeof(ChimeService));
        typeof(ChimeService).GetField("_storage", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(chimes, _storage);
        // The speaker profile store uses the same database file as the history.
        return new OrchestratorService(_storage, _history, new AudioCaptureService(), new AudioProcessingService(), api,
            new ClipboardContextService(_storage), new MarkdownExportService(_storage), chimes,
            // HotkeyService needs a Win32 window (HwndSource); history jobs never use it.
            hotkeys: null!,
            new SpeakerService(_storage, _history, new SpeakerProfileStore(Db)), new AudioImportService())
        { Hud = _screen, Notifier = _screen };
    }

    /// <summary>
    /// Saves an entry with a 3.5 s duration and the given audio, status and transcript, using the
    /// transcript as both raw text and result. A failed entry gets the error Abgebrochen., which
    /// the purge test expects to see extended.
    /// </summary>
    private SessionRecord Saved(string? audioPath, string status = "ok", string transcript = "", string modeId = "clean")
    {
        var record = new SessionRecord
        {
            ModeId = modeId, ModeName = modeId, AudioPath = audioPath, DurationSeconds = 3.5, Status = status,
            RawTranscript = transcript, ResultText = transcript, ErrorMessage = status == "failed" ? "Abgebrochen." : null,
        };
        _history.Save(record);
        return record;
    }

    /// <summary>
    /// A fresh Guid in the name keeps recordings from different tests apart in the shared audio
    /// folder.
    /// </summary>
    private static string Recording() => ToneWav.TwoSounds(Path.Combine(AppPaths.AudioDir, $"rec_{Guid.NewGuid():N}.wav"));

    [Fact]
    public async Task Retranscribe_replaces_transcript_result_and_markdown_note_of_the_entry()
    {
        var orchestrator = Compose();
        // The old text also goes into the exported note, so the checks below show that the note
        // was rewritten.
        var record = Saved(Recording(), transcript: "Alter Text.");
        record.MarkdownPath = new MarkdownExportService(_storage).Export(record);
        _history.Save(record);

        Assert.True(await orchestrator.RetranscribeAsync(record, identifySpeakers: false));

        var saved = _history.Get(record.Id)!;
        Assert.StartsWith("Abschnitt 1 von 0,5 bis 1,5 Sekunden", saved.RawTranscript);
        Assert.Contains("Abschnitt 2 von 2,5 bis 3,0 Sekunden", saved.ResultText);
        // The entry keeps its note path, so the note is rewritten where it was.
        Assert.Equal(("ok", "whisper-1", "gpt-4o-mini", record.MarkdownPath), (saved.Status, saved.SttModel, saved.LlmModel, saved.MarkdownPath));
        var note = File.ReadAllText(saved.MarkdownPath!);
        Assert.Contains("llm_model: gpt-4o-mini", note);
        Assert.Contains(saved.ResultText, note);
        Assert.DoesNotContain("Alter Text.", note);
        // Once the job has finished, the orchestrator is back in the idle state.
        Assert.Equal(AppState.Idle, orchestrator.State);
    }

    [Fact]
    public void The_meeting_mode_remembers_the_mode_before_it_until_another_mode_is_chosen()
    {
        var orchestrator = Compose();
        orchestrator.SelectMode("raw");
        // A new StorageService reads from disk, which shows the selection was saved and not only
        // held in memory.
        Assert.Equal("raw", new StorageService(_dataDir).GetActiveMode().Id);
        orchestrator.SelectMode("meeting");

        var reloaded = new StorageService(_dataDir);
        Assert.Equal(("meeting", "raw"), (reloaded.GetActiveMode().Id, reloaded.Settings.ModeBeforeMeetingId));
        // The HUD was told about each selection, in order.
        Assert.Equal(["raw", "meeting"], _screen.ActiveModes);

        orchestrator.SelectMode("clean");
        reloaded = new StorageService(_dataDir);
        // Choosing a mode other than meeting clears the remembered mode.
        Assert.Equal(("clean", null), (reloaded.GetActiveMode().Id, reloaded.Settings.ModeBeforeMeetingId));
    }

    [Fact]
    public async Task Reprocess_with_another_mode_saves_a_new_entry_and_keeps_the_source()
    {
        var orchestrator = Compose();
        // The source has no audio, so only its text is processed again.
        var source = Saved(null, transcript: "erstens   zweitens", modeId: "raw");

        Assert.True(await orchestrator.ReprocessAsync(source, _storage.FindMode("clean")!));

        // The new entry is the last result shown on the HUD, and its Id differs from the source's.
        var result = _screen.Results.Last();
        Assert.NotEqual(source.Id, result.Id);
        var saved = _history.Get(result.Id)!;
        // The clean mode collapses the spaces, capitalises the first letter and adds a full stop,
        // and the entry gets the diktat workflow and the Diktat tag.
        Assert.Equal(("clean", "erstens   zweitens", "Erstens zweitens.", "diktat"), (saved.ModeId, saved.RawTranscript, saved.ResultText, saved.Workflow));
        Assert.Null(saved.AudioPath);
        Assert.Equal(["Diktat"], saved.Tags!);
        // The source entry's result is left as it was.
        Assert.Equal("erstens   zweitens", _history.Get(source.Id)!.ResultText);
    }

    [Fact]
    public async Task Retry_of_a_failed_entry_transcribes_its_recording_into_the_same_entry()
    {
        var orchestrator = Compose();
        var record = Saved(Recording(), status: "failed");

        Assert.True(await orchestrator.RetryRecordAsync(record));

        var saved = _history.Get(record.Id)!;
        // The entry is reused: its status becomes ok, its error is cleared and its recording stays
        // attached.
        Assert.Equal(("ok", (string?)null, record.AudioPath), (saved.Status, saved.ErrorMessage, saved.AudioPath));
        Assert.StartsWith("Abschnitt 1", saved.RawTranscript);
        Assert.Equal("gpt-4o-mini", saved.LlmModel);
        Assert.True(File.Exists(saved.MarkdownPath));
        // The checkpoint file is gone once the transcription has finished.
        Assert.False(File.Exists(TranscriptionCheckpoint.PathFor(record.AudioPath!)));
    }

    [Fact]
    public async Task Provider_errors_reach_the_hud_and_a_retry_with_pricier_models_takes_the_fallback()
    {
        var orchestrator = Compose();
        var record = Saved(null, status: "failed", transcript: "bitte   aufräumen");
        var llm = _storage.Settings.Llm;

        // A refused key: the HUD offers the settings first.
        llm.ApiKey = "sk-invalid";
        // The fixture refuses the key, so the retry fails; the message reaches both the HUD and
        // the entry's ErrorMessage, and the state becomes Error.
        await orchestrator.RetryRecordAsync(record);
        var refused = _screen.Errors.Last();
        Assert.StartsWith("Der API-Key wurde abgelehnt.", refused.Message);
        Assert.True(refused.SettingsFirst);
        Assert.Equal(AppState.Error, orchestrator.State);
        Assert.Equal(refused.Message, _history.Get(record.Id)!.ErrorMessage);

        // An overloaded Gemini model whose fallbacks cost more: the error names them for the retry.
        (llm.ApiKey, llm.ProviderPreset, llm.ModelName) = ("", "gemini", "status-503");
        // The model name status-503 makes the fixture answer with HTTP 503.
        await orchestrator.RetryRecordAsync(record);
        var overloaded = _screen.Errors.Last();
        Assert.Contains("HTTP 503", overloaded.Message);
        Assert.Contains("deutlich teurere Modelle", overloaded.Message);
        // PricierHint names the costlier fallback models that the user can allow for this attempt.
        Assert.StartsWith("Für diesen Versuch auch teurere Ausweichmodelle erlauben: gemini-", overloaded.PricierHint);
        Assert.False(overloaded.SettingsFirst);

        var idle = new TaskCompletionSource();
        // RetryCurrent does not return a task to await, so the test waits, for up to 30 s, for the
        // state to go back to Idle.
        orchestrator.StateChanged += state => { if (state == AppState.Idle) idle.TrySetResult(); };
        orchestrator.RetryCurrent(allowPricier: true);
        await idle.Task.WaitAsync(TimeSpan.FromSeconds(30));

        var saved = _history.Get(record.Id)!;
        Assert.Equal(("ok", "Bitte aufräumen."), (saved.Status, saved.ResultText));
        // LlmModel records the fallback model that answered and the model it replaced.
        Assert.Matches(@"^gemini-\S+ \(statt status-503\)$", saved.LlmModel);
        // Allowing pricier models for the retry also changes the saved ModelFallback setting.
        Assert.Equal(FallbackMode.SlightlyPricier, _storage.Settings.ModelFallback);
    }

    [Fact]
    public void Purge_deletes_recordings_past_the_retention_and_keeps_failed_ones_a_week()
    {
        var orchestrator = Compose();
        // Successful entries keep their recordings for 3 days.
        _storage.Settings.AudioRetentionDays = 3;
        // Sets the recording's last write time and the entry's creation date separately, so the
        // purge's choice between them can be tested.
        SessionRecord Aged(string status, int createdDaysAgo, int processedDaysAgo)
        {
            var record = Saved(Recording(), status);
            File.SetLastWriteTime(record.AudioPath!, DateTime.Now.AddDays(-processedDaysAgo));
            record.CreatedAt = DateTime.Now.AddDays(-createdDaysAgo);
            _history.Save(record);
            return record;
        }
        // Both dates of expired are 40 days old, so its recording goes; reprocessed was created 40
        // days ago but its file was written 1 day ago, so it stays; failed entries are judged
        // against a week, so 5 days stays and 10 days goes.
        var expired = Aged("ok", 40, 40);
        var reprocessed = Aged("ok", 40, 1);
        var failedRecently = Aged("failed", 5, 5);
        var failedLongAgo = Aged("failed", 10, 10);

        // The return value counts the recordings that were deleted.
        Assert.Equal(2, orchestrator.PurgeExpiredAudio());

        foreach (var gone in new[] { expired, failedLongAgo })
        {
            Assert.Null(_history.Get(gone.Id)!.AudioPath);
            Assert.False(File.Exists(gone.AudioPath));
        }
        foreach (var kept in new[] { reprocessed, failedRecently })
            Assert.True(File.Exists(_history.Get(kept.Id)!.AudioPath));
        // When a failed entry's recording is deleted, a note is added to its existing error,
        // separated by a space.
        Assert.Equal("Abgebrochen. " + OrchestratorService.UnprocessedAudioDeletedNote, _history.Get(failedLongAgo.Id)!.ErrorMessage);
    }

    [Fact]
    public void A_recording_left_behind_by_a_crash_becomes_a_failed_entry()
    {
        var orchestrator = Compose();
        string LeftBehind(string name, double seconds)
        {
            var path = ToneWav.Write(Path.Combine(AppPaths.AudioDir, name), (seconds, 0.3));
            // Older than this run, which leaves its own files alone.
            File.SetCreationTime(path, DateTime.Now.AddHours(-1));
            File.SetLastWriteTime(path, DateTime.Now.AddHours(-1));
            return path;
        }
        var stamp = Guid.NewGuid().ToString("N");
        // The 3 s recording becomes a failed entry; the 1 s recording is deleted as too short; the
        // import_ .tmp file is deleted as a leftover.
        var orphan = LeftBehind($"rec_{stamp}.wav", 3);
        var tooShort = LeftBehind($"rec_{stamp}_kurz.wav", 1);
        var leftover = LeftBehind($"import_{stamp}.tmp", 1);

        orchestrator.RecoverOrphanedRecordings();

        // The entry is matched by its audio path, because the shared database can hold other
        // recovered entries with the same title.
        var recovered = Assert.Single(_history.Search("Wiederhergestellte Aufnahme", 100, null, [], false), r => r.AudioPath == orphan);
        Assert.Equal(("failed", 3.0, "diktat"), (recovered.Status, recovered.DurationSeconds, recovered.Workflow));
        // The error message points the user to retrying.
        Assert.Contains("Erneut versuchen", recovered.ErrorMessage);
        Assert.False(File.Exists(tooShort));
        Assert.False(File.Exists(leftover));
    }

    [Fact]
    public async Task An_interrupted_transcription_resumes_after_the_last_finished_chunk()
    {
        // Two 9 s sounds with 1 s of silence between them; with a 12 s chunk limit, Prepare cuts
        // the audio into two chunks, the second starting near 10 s. 20L << 20 is 20,971,520 bytes.
        var wav = ToneWav.Write(Path.Combine(TestEnvironment.NewFolder(), "rec.wav"), (9, 0.3), (1, 0), (9, 0.3));
        var prepared = new AudioProcessingService().Prepare(wav, SttTransportMode.Standard, 20L << 20, TimeSpan.FromSeconds(12));
        var stt = new SttConfig { ProviderPreset = "custom", BaseUrl = aiStandIn.BaseUrl, ModelName = "whisper-1" };
        // The key ties the checkpoint to transport, timestamp mode, chunks, language and
        // vocabulary prompt; with any other key the checkpoint comes back empty, as the last check
        // shows.
        var key = TranscriptionCheckpoint.BuildKey(stt.TransportMode, true, prepared.Chunks, stt.Language, stt.VocabularyPrompt);
        // Chunk 0 is stored as already transcribed, with one timed item from 1 to 2 s.
        TranscriptionCheckpoint.Load(wav, key).Add(new TranscribedChunk(0, "Schon erkannt.", [new TimedText(1, 2, "Schon erkannt.")]));
        var sent = new List<int>();

        // sent.Add gets the index of each chunk that is actually sent.
        var result = await ChunkedTranscriber.RunAsync(new OpenAiClientService(), stt, prepared.Chunks, withTimestamps: true,
            TranscriptionCheckpoint.Load(wav, key), new ModelUsage(), sent.Add, CancellationToken.None);

        // Only chunk 1 is sent; chunk 0 is taken from the checkpoint and counted in Reused.
        Assert.Equal([1], sent);
        Assert.Equal((1, "Schon erkannt."), (result.Reused, result.Parts[0]));
        Assert.StartsWith("Abschnitt 1 von 0,", result.Parts[1]);
        // The second chunk's times count from the start of the recording.
        Assert.Equal("Abschnitt", result.Timed[1].Text);
        Assert.InRange(result.Timed[1].Start, 9.9, 10.1);
        // The newly finished chunk was added to the checkpoint, which now holds two.
        Assert.Equal(2, TranscriptionCheckpoint.Load(wav, key).Count);
        Assert.Equal(0, TranscriptionCheckpoint.Load(wav, key + "|anders").Count);
        prepared.Cleanup();
    }

    /// <summary>The HUD and the notifier, remembering what they were shown.</summary>
    private sealed class Screen : IHudView, INotifier
    {
        /// <summary>
        /// Each error keeps its message, hint and settings flag for the fallback test; canRetry is
        /// not stored.
        /// </summary>
        public List<(string Message, string? PricierHint, bool SettingsFirst)> Errors { get; } = [];
        public List<SessionRecord> Results { get; } = [];

        public void ShowError(string message, bool canRetry, string? pricierHint = null, bool settingsFirst = false) =>
            Errors.Add((message, pricierHint, settingsFirst));
        public void ShowResult(SessionRecord record, string title, string message, int unnamedSpeakers = 0) => Results.Add(record);
        /// <summary>
        /// The tests do not check these HUD calls, so they do nothing.
        /// </summary>
        public void ShowRecording(IReadOnlyList<VoiceMode> modes, string activeModeId, string sourceLabel) { }
        public void SetSourceLabel(string sourceLabel) { }
        public void SetEditContext(int? characterCount) { }
        public List<string> ActiveModes { get; } = [];
        public void SetActiveMode(string modeId) => ActiveModes.Add(modeId);
        public void ShowCancelConfirmation() { }
        public void ShowProcessing(string status) { }
        public void SetProgress(double? fraction) { }
        public void ShowHint(string message, bool isError) { }
        public void ShowDone(string message) { }
        public void HideHud() { }
        public void ShowInfo(string title, string message, int? settingsPage = null) { }
        public void MicDrop() { }
        public void ShowSpeakerModelsMissing(string title, string message) { }
    }
}
