/*
 * Builds the texts for confirming a filtered history deletion and then carries it out.
 * DescribeFilter and HasFilter describe the current selection, and OtherTags, AudioFiles and
 * MarkdownFiles summarise the deletion candidates for the prompt. Delete first releases speakers
 * per session, then removes the records through HistoryStore.DeleteMany, then removes the files.
 * The class holds no state of its own.
 */
using System.IO;
using SpeakLord.Infrastructure;
using SpeakLord.Models;

namespace SpeakLord.Services;

/// <summary>
/// Löschen im Verlauf: die zum gerade gewählten Filter gehörigen Einträge mit ihren
/// Audiodateien – und auf Wunsch auch den gespeicherten Markdown-Dateien. Das ist endgültig.
/// </summary>
public static class HistoryCleanup
{
    /// <summary>
    /// Deleted is the number of candidates passed in; FailedFiles lists paths whose deletion threw
    /// an I/O or access error.
    /// </summary>
    public sealed record Result(int Deleted, IReadOnlyList<string> FailedFiles);

    /// <summary>
    /// Beschreibung der Auswahl – wörtlich in der Bestätigung wiederholt, damit klar ist, was
    /// gleich verschwindet.
    /// </summary>
    public static string DescribeFilter(string query, string? workflow, IReadOnlyCollection<string> tags,
        bool untagged)
    {
        // Any workflow value other than the three known ones, including null, falls back to "alle
        // Einträge".
        var kind = workflow switch
        {
            Workflows.Dictation => "alle Diktate",
            Workflows.Meeting => "alle Meetings",
            Workflows.Edit => "alle Edits",
            _ => "alle Einträge"
        };
        var parts = new List<string>();
        // "ohne Schlagwort" wins over any given tags, so the tag list is ignored when untagged is
        // set.
        if (untagged)
        {
            parts.Add("ohne Schlagwort");
        }
        else if (tags.Count == 1)
        {
            parts.Add($"mit dem Schlagwort „{tags.First()}“");
        }
        else if (tags.Count > 1)
        {
            parts.Add("mit den Schlagwörtern " + JoinAnd(tags.Select(t => $"„{t}“").ToList()));
        }

        // For example, Meeting with tags x and y and query " foo " gives "alle Meetings mit den
        // Schlagwörtern „x“ und „y“, die „foo“ enthalten".
        var description = kind + (parts.Count > 0 ? " " + string.Join(" ", parts) : string.Empty);
        if (!string.IsNullOrWhiteSpace(query))
        {
            description += $", die „{query.Trim()}“ enthalten";
        }
        return description;
    }

    /// <summary>
    /// For ["a","b","c"] this gives "a, b und c"; a single item is returned as is, and an empty
    /// list gives an empty string.
    /// </summary>
    private static string JoinAnd(IReadOnlyList<string> items) => items.Count <= 1
        ? string.Join(string.Empty, items)
        : string.Join(", ", items.Take(items.Count - 1)) + " und " + items[^1];

    /// <summary>
    /// Ob überhaupt gefiltert wird: Suche, Workflow, Schlagwörter oder „ohne Schlagwort“.
    /// </summary>
    public static bool HasFilter(string query, string? workflow, IReadOnlyCollection<string> tags, bool untagged)
        => !string.IsNullOrWhiteSpace(query) || !string.IsNullOrEmpty(workflow) || tags.Count > 0 || untagged;

    /// <summary>
    /// Die Schlagwörter der betroffenen Sessions, die nicht zum Filter gehören (höchstens drei,
    /// ohne Dubletten), samt Zahl der Sessions, die solche weiteren Schlagwörter tragen.
    /// </summary>
    public static (int Sessions, IReadOnlyList<string> Tags) OtherTags(
        IEnumerable<HistoryStore.DeletionCandidate> candidates, IReadOnlyCollection<string> filterTags)
    {
        // Tags are compared by their SessionTags.Key, both against the filter and for duplicates.
        var filtered = filterTags.Select(SessionTags.Key).ToHashSet();
        var sessions = 0;
        var tags = new List<string>();
        var seen = new HashSet<string>();
        foreach (var candidate in candidates)
        {
            var others = candidate.Tags.Where(t => !filtered.Contains(SessionTags.Key(t))).ToList();
            if (others.Count == 0)
            {
                continue;
            }
            // A session counts once, however many extra tags it carries, and it still counts after
            // the three-tag list is full.
            sessions++;
            foreach (var tag in others)
            {
                if (tags.Count < 3 && seen.Add(SessionTags.Key(tag)))
                {
                    tags.Add(tag);
                }
            }
        }
        return (sessions, tags);
    }

    /// <summary>
    /// Only existing files are kept, and duplicates are removed ignoring case, so a file shared by
    /// several entries is deleted only once.
    /// </summary>
    public static List<string> AudioFiles(IEnumerable<HistoryStore.DeletionCandidate> candidates)
        => candidates.Select(c => c.AudioPath)
            .Where(p => !string.IsNullOrEmpty(p) && File.Exists(p))
            .Select(p => p!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Nur echte, vorhandene <c>.md</c>-Dateien.
    /// </summary>
    public static List<string> MarkdownFiles(IEnumerable<HistoryStore.DeletionCandidate> candidates)
        => candidates.Select(c => c.MarkdownPath)
            .Where(p => !string.IsNullOrEmpty(p)
                        && string.Equals(Path.GetExtension(p), ".md", StringComparison.OrdinalIgnoreCase)
                        && File.Exists(p))
            .Select(p => p!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <param name="clearSpeakers">Wird je gelöschter Session mit ihrer Kennung aufgerufen, um die
    /// dort gemerkten Stimmen zu lösen.</param>
    public static Result Delete(HistoryStore history, IReadOnlyList<HistoryStore.DeletionCandidate> candidates,
        bool includeMarkdown, Action<long>? clearSpeakers)
    {
        if (candidates.Count == 0)
        {
            return new Result(0, Array.Empty<string>());
        }
        foreach (var candidate in candidates)
        {
            // A failure to release speakers is only logged and does not stop the deletion of this
            // or any other entry.
            try { clearSpeakers?.Invoke(candidate.Id); }
            catch (Exception ex) { Log.Warn("Stimmen der gelöschten Session konnten nicht gelöst werden.", ex); }
        }
        history.DeleteMany(candidates.Select(c => c.Id));

        var failed = new List<string>();
        // The file lists come from the candidates' stored paths, which are still available after
        // the records are gone.
        var audioFiles = AudioFiles(candidates);
        var markdownFiles = includeMarkdown ? MarkdownFiles(candidates) : new List<string>();
        foreach (var path in audioFiles.Concat(markdownFiles))
        {
            // Only IOException and UnauthorizedAccessException are collected into the result; any
            // other exception propagates after the records are already deleted.
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warn("Datei eines gelöschten Verlaufseintrags ließ sich nicht löschen: " + Path.GetFileName(path), ex);
                failed.Add(path);
            }
        }
        // Empty parent folders are pruned only for Markdown files, and only when there were any.
        if (markdownFiles.Count > 0)
        {
            DataWipe.PruneEmptyParents(markdownFiles);
        }

        Log.Info($"Verlauf: {candidates.Count} Eintrag/Einträge und {audioFiles.Count} Aufnahme(n)" +
                 (includeMarkdown ? $" sowie {markdownFiles.Count} Markdown-Datei(en)" : string.Empty) + " gelöscht.");
        return new Result(candidates.Count, failed);
    }
}
