/*
 * Exercises the session history store on its own database file: saving and searching entries, tag
 * edits that reach exported notes, deleting entries with their audio and notes, repointing
 * recordings to a moved folder, and picking the latest result. Each test saves records through the
 * Save helper and compares the Ids on the returned records with what the store gives back. xUnit
 * builds a new instance per test, so every test starts with an empty history in its own folder.
 */
using SpeakLord.Models;
using SpeakLord.Services;

namespace SpeakLord.Tests;

public class HistoryTests
{
    /// <summary>
    /// Field initialisers run before the constructor, so _dir is already set when the constructor
    /// builds the database path from it.
    /// </summary>
    private readonly string _dir = TestEnvironment.NewFolder();
    private readonly HistoryStore _history;

    public HistoryTests() => _history = new HistoryStore(Path.Combine(_dir, "history.db"));

    /// <summary>
    /// Saves a clean-mode record whose raw transcript and result are both the given text; the
    /// optional arguments set workflow, tags, status, creation time and audio path. The record is
    /// returned after Save, so callers read the Id and other values the store set on it.
    /// </summary>
    private SessionRecord Save(string result, string workflow = Workflows.Dictation, string[]? tags = null,
        string status = SessionStatus.Ok, DateTime? at = null, string? audio = null)
    {
        var record = new SessionRecord
        {
            CreatedAt = at ?? DateTime.Now, ModeId = "clean", ModeName = "Diktat bereinigt", Workflow = workflow,
            RawTranscript = result, ResultText = result, Status = status, Tags = tags, AudioPath = audio,
        };
        _history.Save(record);
        return record;
    }

    [Fact]
    public void An_entry_is_found_again_by_text_workflow_and_all_of_its_tags()
    {
        var first = Save("Größere Änderung am Angebot", tags: ["Kunde A", "Angebot"]);
        var second = Save("Protokoll der Sitzung", Workflows.Meeting, ["Kunde A"]);
        var untagged = Save("Einkaufsliste");

        // As called here, Search takes text, a limit, a workflow, tags and an untagged-only flag;
        // the upper-case query with an umlaut still finds the mixed-case entry, so text matching
        // ignores case beyond ASCII.
        Assert.Equal([first.Id], _history.Search("ÄNDERUNG", 300, null, [], false).Select(r => r.Id));
        Assert.Equal([second.Id], _history.Search(null, 300, Workflows.Meeting, [], false).Select(r => r.Id));
        // Tag filters ignore case and require every listed tag, so the second entry, which has
        // only Kunde A, is left out.
        Assert.Equal([first.Id], _history.Search(null, 300, null, ["kunde a", "ANGEBOT"], false).Select(r => r.Id));
        // With the last flag set, only entries without tags come back, whatever tags are passed.
        Assert.Equal([untagged.Id], _history.Search(null, 300, null, ["Kunde A"], true).Select(r => r.Id));
        // Neither matching entry has kunde in its text, only in its tags, so the text query also
        // searches tags.
        Assert.Equal(2, _history.CountMatching("kunde", null, [], false));
        // Tags come back in the order they were saved.
        Assert.Equal(["Kunde A", "Angebot"], _history.Get(first.Id)!.Tags!);
        Assert.Equal(1, _history.CountUntagged());
    }

    [Fact]
    public void Tags_applied_to_an_entry_are_written_into_its_note_which_moves_to_the_main_tag_folder()
    {
        var export = Path.Combine(_dir, "export");
        var record = Save("Text für die Notiz");
        record.MarkdownPath = new MarkdownExportService(new StorageService(_dir)).Export(record, export);
        _history.Save(record);

        // The first tag, Projekt X, decides the subfolder under the export root that the note
        // moves into.
        SessionTags.Apply(_history, export, record.Id, ["Projekt X", "Wichtig"]);

        var moved = _history.Get(record.Id)!.MarkdownPath!;
        Assert.Equal(Path.Combine(export, "Projekt X"), Path.GetDirectoryName(moved));
        Assert.Contains("tags: [", File.ReadAllText(moved));
        Assert.Contains("Wichtig", File.ReadAllText(moved));
        // The note is moved, not copied: nothing is left at the old path.
        Assert.False(File.Exists(record.MarkdownPath));
    }

    [Fact]
    public void A_tag_renamed_onto_another_merges_and_a_deleted_tag_leaves_its_entries()
    {
        var both = Save("eins", tags: ["Alt", "Neu"]);
        var old = Save("zwei", tags: ["alt", "Rest"]);

        // The old name matches regardless of case, and the Ids of every changed entry are
        // returned; where an entry already has the new tag, the two merge into one.
        Assert.Equal([both.Id, old.Id], _history.RenameTag("ALT", "Neu").Order());
        Assert.Equal(["Neu"], _history.Get(both.Id)!.Tags!);
        Assert.Equal(["Neu", "Rest"], _history.Get(old.Id)!.Tags!);
        Assert.Equal(2, _history.GetTagCounts().Single(t => t.Tag == "Neu").Count);

        // Deleting also matches regardless of case and keeps each entry's other tags, which can
        // leave an entry with none.
        Assert.Equal([both.Id, old.Id], _history.DeleteTag("neu").Order());
        Assert.Empty(_history.Get(both.Id)!.Tags!);
        Assert.Equal(["Rest"], _history.Get(old.Id)!.Tags!);
    }

    [Fact]
    public void Deleting_entries_removes_their_audio_and_on_request_their_notes()
    {
        var audio = Path.Combine(_dir, "rec.wav");
        var note = Path.Combine(_dir, "notes", "Tag", "note.md");
        File.WriteAllText(audio, "RIFF");
        Directory.CreateDirectory(Path.GetDirectoryName(note)!);
        File.WriteAllText(note, "---\n---\n");
        var record = Save("weg damit", tags: ["Tag"], audio: audio);
        record.MarkdownPath = note;
        _history.Save(record);
        var keep = Save("bleibt");
        var cleared = new List<long>();

        // FindForDeletion takes the same filters as the search; the callback gets each Id whose
        // data was cleared, and includeMarkdown also removes the note.
        var result = HistoryCleanup.Delete(_history, _history.FindForDeletion("weg", null, [], false), includeMarkdown: true, cleared.Add);

        Assert.Equal(1, result.Deleted);
        Assert.Null(_history.Get(record.Id));
        Assert.NotNull(_history.Get(keep.Id));
        Assert.Equal([record.Id], cleared);
        Assert.False(File.Exists(audio));
        // The tag folder goes as well, because the note was the only thing in it.
        Assert.False(Directory.Exists(Path.GetDirectoryName(note)));
    }

    [Fact]
    public void Recordings_follow_a_moved_data_folder()
    {
        var newAudio = Directory.CreateDirectory(Path.Combine(_dir, "neu", "audio")).FullName;
        File.WriteAllText(Path.Combine(newAudio, "rec_1.wav"), "RIFF");
        // Only rec_1.wav exists in the new audio folder, so only the entry pointing at that file
        // name is repointed and counted; rec_2 keeps its old path.
        var moved = Save("a", audio: Path.Combine(_dir, "alt", "audio", "rec_1.wav"));
        var lost = Save("b", audio: Path.Combine(_dir, "alt", "audio", "rec_2.wav"));

        Assert.Equal(1, _history.RelocateAudioPaths(newAudio));
        Assert.Equal(Path.Combine(newAudio, "rec_1.wav"), _history.Get(moved.Id)!.AudioPath);
        Assert.Equal(Path.Combine(_dir, "alt", "audio", "rec_2.wav"), _history.Get(lost.Id)!.AudioPath);
    }

    [Fact]
    public void The_latest_result_skips_failed_and_empty_entries()
    {
        // An empty history gives null.
        Assert.Null(_history.GetLatestResultText());
        Save("das Ergebnis", at: DateTime.Now.AddMinutes(-2));
        // The later entries are skipped because one has empty text and the other has failed, so
        // the two-minute-old result wins.
        Save("", at: DateTime.Now.AddMinutes(-1));
        Save("abgebrochen", status: SessionStatus.Failed);

        Assert.Equal("das Ergebnis", _history.GetLatestResultText());
    }
}
