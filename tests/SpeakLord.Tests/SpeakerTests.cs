/*
 * Runs the meeting speaker recognition end to end with the tiny models. It covers downloading
 * model files with size and hash checks, analysing generated WAV files into voices, and saving
 * those voices to profiles. It also checks that voices are matched again in a later recording,
 * renamed in stored transcripts and Markdown, and cleaned up when old. Each test gets its own
 * history database from NewStore. Clip files share one folder named by profile id, which is why
 * NewStore first calls DeleteAll. The turn string, such as "ABAB", sets the voice of each
 * four-second turn, one per line of Transcript.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using SpeakLord.Models;
using SpeakLord.Services;
using SpeakLord.Speakers;
using SpeakLord.Stubs;

namespace SpeakLord.Tests;

/// <summary>Meeting speaker recognition with the tiny models of <see cref="TinyModels"/>. Clip files
/// live in the shared data folder, named by profile id, so these tests stay in one class.</summary>
public sealed class SpeakerTests
{
    /// <summary>
    /// Four lines four seconds apart, one per turn of the generated recording, so each line gets
    /// the voice of its turn.
    /// </summary>
    private const string Transcript = "[00:00] eins\n[00:04] zwei\n[00:08] drei\n[00:12] vier";

    /// <summary>
    /// Runs before every test, since xUnit creates a new instance of the class for each test.
    /// </summary>
    public SpeakerTests() => TinyModels.EnsureInstalled();

    [Fact]
    public async Task DownloadAsync_FetchesTheModelFiles_AndRejectsADamagedOne()
    {
        var site = TestEnvironment.NewFolder();
        var target = TestEnvironment.NewFolder();
        // The tiny models stand in for the real files: same relative paths, their own sizes and hashes.
        var files = SpeakerModels.Files.Select((f, i) =>
        {
            var bytes = File.ReadAllBytes(Path.Combine(SpeakerModels.Directory, f.RelativePath));
            File.WriteAllBytes(Path.Combine(site, $"file{i}"), bytes);
            // Each entry keeps its RelativePath but points at a local file name with the real byte
            // length and lowercase hex SHA-256, so DownloadAsync's checks pass for intact files.
            return f with { Url = $"/file{i}", Size = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() };
        }).ToList();
        var app = await StubServer.StartAsync(["--port", "0", "--files", site]);
        try
        {
            // The URLs can only be made absolute once the server is running and its port, picked
            // freely through port 0, is known.
            files = files.Select(f => f with { Url = StubServer.UrlOf(app) + f.Url }).ToList();
            await SpeakerModels.DownloadAsync(new SocketsHttpHandler(), files, target, null, default);
            for (int i = 0; i < files.Count; i++)
                Assert.Equal(File.ReadAllBytes(Path.Combine(site, $"file{i}")), File.ReadAllBytes(Path.Combine(target, files[i].RelativePath)));
            // The diarizer's weights lie beside it, where ONNX Runtime looks for them.
            Assert.True(File.Exists(Path.Combine(target, "nemotron3-diarization", "model_q4.onnx_data")));

            // Same size, one byte changed: the hash rejects it and nothing is left behind.
            var damaged = Path.Combine(target, files[2].RelativePath);
            File.Delete(damaged);
            var bytes = File.ReadAllBytes(Path.Combine(site, "file2"));
            // Flipping the last byte keeps the length, so only the hash check can catch the
            // change.
            bytes[^1] ^= 0xFF;
            File.WriteAllBytes(Path.Combine(site, "file2"), bytes);
            await Assert.ThrowsAsync<InvalidDataException>(() => SpeakerModels.DownloadAsync(new SocketsHttpHandler(), files, target, null, default));
            // After the rejection, neither the finished file nor its .part download file remains.
            Assert.False(File.Exists(damaged));
            Assert.False(File.Exists(damaged + ".part"));
        }
        finally { await app.StopAsync(); }
    }

    [Fact]
    public void Analyze_FindsTwoVoices_CompleteSessionSavesThem_AndTheyAreMatchedAgain()
    {
        var (service, history) = NewService();
        var (first, record) = RecordMeeting(service, history, "ABAB");
        var (a, b) = (ProfileOfTurn(first, 0), ProfileOfTurn(first, 1));
        // Total is the number of distinct voices found in this recording.
        Assert.Equal(2, first.Total);
        Assert.NotEqual(a, b);
        // Turns alternate A and B, so turns 0 and 2 share a profile, and so do turns 1 and 3.
        Assert.Equal([a, b, a, b], Enumerable.Range(0, 4).Select(t => ProfileOfTurn(first, t)));

        // CompleteSession linked both voices to the saved entry, each with a clip file, one
        // session and a text sample.
        var linked = service.Profiles.GetSessionSpeakers(record.Id);
        Assert.Equal([a, b], linked.Select(s => s.Profile.Id).Order());
        Assert.All(linked, s =>
        {
            Assert.NotNull(s.Clip);
            Assert.Equal(1, s.Profile.SessionCount);
            Assert.NotEmpty(s.Profile.SampleText);
            Assert.True(File.Exists(SpeakerProfileStore.ClipPath(s.Profile.Id)));
        });

        var wav = Path.Combine(TestEnvironment.NewFolder(), "second.wav");
        TinyModels.WriteWav(wav, "BABA");
        // BABA swaps the order: the same two profiles come back in swapped turns, and no third
        // profile is created.
        var second = service.Analyze(wav, _ => { }, default)!;
        Assert.Equal([b, a, b, a], Enumerable.Range(0, 4).Select(t => ProfileOfTurn(second, t)));
        Assert.Equal(2, service.Profiles.GetAll().Count);
    }

    [Fact]
    public void Rename_RelabelsTheSavedTranscriptAndMarkdown_AndMergesOnAnExistingName()
    {
        var (service, history) = NewService();
        var (speakers, record) = RecordMeeting(service, history, "ABAB");
        var (a, b) = (ProfileOfTurn(speakers, 0), ProfileOfTurn(speakers, 1));
        // Before any rename, each line carries the generic label with its profile id.
        Assert.Equal($"Sprecher {a}: eins\nSprecher {b}: zwei\nSprecher {a}: drei\nSprecher {b}: vier", record.ResultText);

        // Rename trims the name and returns the form it stored.
        Assert.Equal("Anna", service.Rename(a, " Anna "));
        AssertSaved($"Anna: eins\nSprecher {b}: zwei\nAnna: drei\nSprecher {b}: vier");
        Assert.True(File.Exists(SpeakerProfileStore.ClipPath(a)));

        // The same name in other case: the second voice joins the first and takes its spelling.
        Assert.Equal("Anna", service.Rename(b, "anna"));
        AssertSaved("Anna: eins\nAnna: zwei\nAnna: drei\nAnna: vier");
        var left = Assert.Single(service.Profiles.GetAll());
        Assert.Equal((a, "Anna", true), (left.Id, left.Name, left.IsNamed));
        // Merging moves the session link to the remaining profile and deletes the merged voice's
        // clip file.
        Assert.Equal(a, Assert.Single(service.Profiles.GetSessionSpeakers(record.Id)).Profile.Id);
        Assert.False(File.Exists(SpeakerProfileStore.ClipPath(b)));

        void AssertSaved(string text)
        {
            var saved = history.Get(record.Id)!;
            Assert.Equal((text, text), (saved.RawTranscript, saved.ResultText));
            // The Markdown note is rewritten with the same labels as the history entry.
            Assert.Equal("# Meeting\n\n" + text, File.ReadAllText(record.MarkdownPath!));
        }
    }

    [Fact]
    public void RemoveOrphans_DeletesOnlyOldUnnamedVoicesWithoutSession()
    {
        var (profiles, db) = NewStore();
        // Four profiles with identical embeddings, so in the fresh database they differ only by
        // id, name and timestamps.
        var (old, fresh, named, used) = (Create(profiles), Create(profiles), Create(profiles), Create(profiles));
        profiles.Rename(named.Id, "Anna");
        profiles.RecordSession(used, 7, used.Embedding, 10, "");
        // Old, named and used are aged 40 days while fresh stays new, so only old is unnamed,
        // without a session and old enough.
        foreach (var p in new[] { old, named, used }) Age(db, "created_at", p.Id);
        File.WriteAllBytes(SpeakerProfileStore.ClipPath(old.Id), [1]);

        // Keeps the fresh, the named and the used profile, and removes old together with its clip
        // file.
        profiles.RemoveOrphans();

        Assert.Equal([fresh.Id, named.Id, used.Id], profiles.GetAll().Select(p => p.Id).Order());
        Assert.False(File.Exists(SpeakerProfileStore.ClipPath(old.Id)));
    }

    [Fact]
    public void DeleteStaleClips_DeletesOnlyClipsOfUnnamedVoicesNotHeardSince()
    {
        var (profiles, db) = NewStore();
        var (stale, named, recent) = (Create(profiles), Create(profiles), Create(profiles));
        profiles.Rename(named.Id, "Anna");
        foreach (var p in new[] { stale, named }) Age(db, "last_seen_at", p.Id);
        foreach (var p in new[] { stale, named, recent }) File.WriteAllBytes(SpeakerProfileStore.ClipPath(p.Id), [1]);

        // The cutoff lies 30 days back; only stale is both unnamed and last seen 40 days ago, so
        // the returned count of deleted clips is one.
        Assert.Equal(1, profiles.DeleteStaleClips(DateTime.Now.AddDays(-30)));

        Assert.False(File.Exists(SpeakerProfileStore.ClipPath(stale.Id)));
        Assert.True(File.Exists(SpeakerProfileStore.ClipPath(named.Id)));
        Assert.True(File.Exists(SpeakerProfileStore.ClipPath(recent.Id)));
        // Only clip files go; all three profiles stay.
        Assert.Equal(3, profiles.GetAll().Count);
    }

    /// <summary>As App.Compose builds it, on a fresh history database.</summary>
    private static (SpeakerService, HistoryStore) NewService()
    {
        var (profiles, db) = NewStore();
        var history = new HistoryStore(db);
        // The StorageService gets the database's folder as its data folder, so settings, history
        // and profiles share one folder.
        return (new SpeakerService(new StorageService(Path.GetDirectoryName(db)!), history, profiles), history);
    }

    private static (SpeakerProfileStore, string) NewStore()
    {
        var db = Path.Combine(TestEnvironment.NewFolder(), "history.db");
        var profiles = new SpeakerProfileStore(db);
        // A fresh database numbers its voices from 1 again: earlier tests' clip files go first.
        profiles.DeleteAll();
        return (profiles, db);
    }

    /// <summary>As the meeting pipeline does: analyse, label the transcript, save the entry and its
    /// Markdown note, then book the voices into the profiles.</summary>
    private static (SessionSpeakers, SessionRecord) RecordMeeting(SpeakerService service, HistoryStore history, string turns)
    {
        var folder = TestEnvironment.NewFolder();
        var wav = Path.Combine(folder, "meeting.wav");
        TinyModels.WriteWav(wav, turns);
        var speakers = service.Analyze(wav, _ => { }, default)!;
        // Build labels each timed line of Transcript from the analysis, using the session's labels
        // and samples, as in the saved meeting text.
        var text = SpeakerTranscript.Build(SpeakerTranscript.ParseTimestampedLines(Transcript, 0)!, speakers.Analysis, speakers.Label, speakers.Samples);
        var record = new SessionRecord { Workflow = Workflows.Meeting, RawTranscript = text, ResultText = text, AudioPath = wav, MarkdownPath = Path.Combine(folder, "meeting.md") };
        // The entry and its Markdown note exist before CompleteSession links the voices to
        // record.Id.
        history.Save(record);
        File.WriteAllText(record.MarkdownPath, "# Meeting\n\n" + text);
        service.CompleteSession(speakers, record.Id);
        return (speakers, record);
    }

    /// <summary>The profile of the voice that speaks in the middle of 4-second turn <paramref name="turn"/>.</summary>
    private static long ProfileOfTurn(SessionSpeakers speakers, int turn) =>
        speakers.Profiles[speakers.Analysis.DominantSpeaker(turn * 4 + 1, turn * 4 + 3)].Id;

    /// <summary>
    /// Every component is 1 and the length is the embedder's dimension, so any two created profiles
    /// have the same embedding.
    /// </summary>
    private static SpeakerProfile Create(SpeakerProfileStore profiles) => profiles.Create([.. Enumerable.Repeat(1f, SpeakerEmbedder.Dimension)]);

    /// <summary>Moves a profile's timestamp 40 days back, as if it were that old.</summary>
    private static void Age(string db, string column, long id)
    {
        using var conn = new SqliteConnection("Data Source=" + db);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The column name goes into the SQL text because it cannot be a parameter; callers pass
        // only fixed column names.
        cmd.CommandText = $"UPDATE speaker_profiles SET {column} = $at WHERE id = $id;";
        // The round-trip "o" format keeps the date as a sortable ISO 8601 string.
        cmd.Parameters.AddWithValue("$at", DateTime.Now.AddDays(-40).ToString("o"));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }
}
