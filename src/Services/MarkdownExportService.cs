using System.Text;
using SpeakLord.Infrastructure;
using SpeakLord.Models;

namespace SpeakLord.Services;

/// <summary>Writes a session as an Obsidian-ready Markdown note with YAML frontmatter.</summary>
public sealed class MarkdownExportService
{
    /// <summary>
    /// Retag reads the export root through this storage service at call time, so a changed export
    /// directory takes effect on the next retag.
    /// </summary>
    private readonly StorageService _storage;

    public MarkdownExportService(StorageService storage)
    {
        _storage = storage;
    }

    /// <summary>
    /// Writes the note into the export directory — or, when the record has a
    /// main tag, into the subfolder named after that tag.
    /// </summary>
    public string Export(SessionRecord record)
        => Export(record, DirectoryFor(_storage.ExportDirectory, record.MainTag));

    /// <summary>
    /// The subfolder a note belongs in: the main tag's display name under the
    /// export root, or the root itself when no tag has been picked.
    /// </summary>
    internal static string DirectoryFor(string root, string mainTag)
    {
        // A tag whose folder name comes back empty files the note in the root, the same as having
        // no main tag.
        var folder = string.IsNullOrEmpty(mainTag) ? string.Empty : SessionTags.FolderName(mainTag);
        return folder.Length == 0 ? root : Path.Combine(root, folder);
    }

    /// <summary>
    /// Rewrites a finished note after its tags changed:
    /// the <c>tags:</c> frontmatter line is replaced in place — the rest of the
    /// document, including a hand-edited body, is left untouched — and the file
    /// is moved into the subfolder that matches the new main tag.
    /// </summary>
    /// <remarks>
    /// The move never collides with another note: a taken name gets a numeric
    /// suffix, like the export does. A note outside the export directory (a
    /// custom path, a test) keeps the frontmatter update but is never relocated.
    /// </remarks>
    public string Retag(SessionRecord record) => Retag(record, _storage.ExportDirectory);

    internal static string Retag(SessionRecord record, string exportRoot)
    {
        var path = record.MarkdownPath;
        // Returns the path unchanged (possibly null or empty) when there is no note on disk to
        // update.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return path;

        var content = File.ReadAllText(path, Encoding.UTF8);
        var updated = WithTags(content, record.Tags ?? Array.Empty<string>());
        // Rewrites only when the tags line actually changed, so an unchanged note keeps its file
        // untouched.
        if (!string.Equals(content, updated, StringComparison.Ordinal))
            FileOps.WriteAllTextAtomic(path, updated);

        // Only notes this exporter itself placed (a direct child of the export
        // root) follow the tag-subfolder convention; anything else stays put.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty;
        // Trailing separators are trimmed on both sides so a root given with or without a final
        // separator compares equal.
        var root = Path.GetFullPath(exportRoot).TrimEnd(Path.DirectorySeparatorChar);
        var parent = Path.GetDirectoryName(folder)?.TrimEnd(Path.DirectorySeparatorChar) ?? string.Empty;
        // A note sitting in the root or in any first-level subfolder qualifies, which lets a note
        // move from one tag folder to another.
        if (!string.Equals(folder, root, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(parent, root, StringComparison.OrdinalIgnoreCase))
            return path;

        var target = Path.GetFullPath(DirectoryFor(root, record.MainTag));
        // Already in the folder its main tag points to, so there is nothing to move.
        if (string.Equals(target.TrimEnd(Path.DirectorySeparatorChar), folder, StringComparison.OrdinalIgnoreCase))
            return path;

        Directory.CreateDirectory(target);
        var baseName = Path.GetFileNameWithoutExtension(path);
        var dest = Path.Combine(target, baseName + ".md");
        // A taken name gets "_2", then "_3", and so on; a note already named "x_2" becomes
        // "x_2_2".
        for (var suffix = 2; File.Exists(dest); suffix++)
            dest = Path.Combine(target, $"{baseName}_{suffix}.md");
        File.Move(path, dest);
        return dest;
    }

    /// <summary>
    /// Replaces the <c>tags:</c> line in a note's leading YAML block. A note
    /// without tags loses the line; a tag-less document gains one. Text outside
    /// the frontmatter — even a second <c>---</c> divider later in the body — is
    /// never touched, so the note's reading order is preserved.
    /// </summary>
    internal static string WithTags(string content, IReadOnlyList<string> tags)
    {
        // Any CRLF in the file makes CRLF the separator for both the split and the rejoin, so the
        // note keeps its line-ending style.
        var lineBreak = content.Contains("\r\n") ? "\r\n" : "\n";
        // A trailing line break yields a final empty element, which the join turns back into the
        // same trailing break.
        var lines = content.Split(lineBreak).ToList();

        // The document must open with its own frontmatter block, or there is
        // nothing safe to edit.
        if (lines.Count == 0 || lines[0] != "---") return content;
        // Searching from index 1 skips the opening divider, so the first later "---" closes the
        // block and body dividers are ignored.
        var close = lines.FindIndex(1, l => l == "---");
        if (close < 0) return content;

        var replacement = TagsLine(tags);
        // Count close - 1 covers exactly the lines between the dividers; an empty block gives
        // count 0 and no match.
        var existing = lines.FindIndex(1, close - 1, l => l.StartsWith("tags:", StringComparison.Ordinal));

        if (existing >= 0)
        {
            if (replacement is null) lines.RemoveAt(existing);
            else lines[existing] = replacement;
        }
        else if (replacement is not null)
        {
            // Keep the machine-written block together: tags travel with the
            // ai_generated flag instead of landing in whatever edit follows.
            var aiGeneratedIndex = lines.FindIndex(1, close - 1, l => l.StartsWith("ai_generated:", StringComparison.Ordinal));
            // Inserted just above ai_generated, matching the order Render writes; without that
            // flag it goes right before the closing divider.
            lines.Insert(aiGeneratedIndex >= 0 ? aiGeneratedIndex : close, replacement);
        }

        return string.Join(lineBreak, lines);
    }

    /// <summary>The new frontmatter's flow-style tag list, or <c>null</c> for no tags.</summary>
    internal static string? TagsLine(IReadOnlyList<string> tags)
        => tags is { Count: > 0 }
            ? "tags: [" + string.Join(", ", tags.Select(Yaml)) + "]"
            : null;

    /// <summary>
    /// Rewrites the note at <paramref name="overwritePath"/> in place when it
    /// exists; otherwise exports the session as a new note.
    /// </summary>
    public string ExportOrReplace(SessionRecord record, string? overwritePath)
    {
        if (string.IsNullOrEmpty(overwritePath) || !File.Exists(overwritePath))
        {
            return Export(record);
        }

        // Unlike Retag, this replaces the whole file with a fresh render, so hand edits to the
        // body are lost.
        FileOps.WriteAllTextAtomic(overwritePath, Render(record));
        return overwritePath;
    }

    /// <summary>Exports the note into an explicit directory, returning the written file path.</summary>
    public string Export(SessionRecord record, string directory)
    {
        Directory.CreateDirectory(directory);

        // The slug falls back from mode id to mode name to "session", so the file name is never
        // left without one.
        var slug = TextUtil.Slugify(record.ModeId);
        if (string.IsNullOrEmpty(slug)) slug = TextUtil.Slugify(record.ModeName);
        if (string.IsNullOrEmpty(slug)) slug = "session";

        // Names have one-second resolution; two sessions of the same mode in the same second fall
        // through to the "_2" suffix.
        var baseName = $"{record.CreatedAt:yyyy-MM-dd_HH-mm-ss}_{slug}";
        var path = Path.Combine(directory, baseName + ".md");
        for (var suffix = 2; File.Exists(path); suffix++)
            path = Path.Combine(directory, $"{baseName}_{suffix}.md");

        // Written without a BOM so the file's first line is exactly "---", which WithTags requires
        // before it edits the frontmatter.
        File.WriteAllText(path, Render(record), new UTF8Encoding(false));
        return path;
    }

    /// <summary>Renders the Markdown document (Ergebnis first, then Roh-Transkript).</summary>
    public static string Render(SessionRecord r)
    {
        var sb = new StringBuilder(r.ResultText.Length + r.RawTranscript.Length + 512);

        // ---- YAML frontmatter ----
        sb.Append("---\n");
        sb.Append("date: ").Append(r.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("mode: ").Append(Yaml(r.ModeName)).Append('\n');
        sb.Append("workflow: ").Append(r.Workflow).Append('\n');
        sb.Append("audio_source: ").Append(Yaml(r.AudioSource)).Append('\n');
        // Math.Round rounds halves to even: 2.5 s becomes "2", 3.5 s becomes "4"; the invariant
        // culture keeps the output free of culture-specific formatting.
        sb.Append("duration_seconds: ").Append(Math.Round(r.DurationSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("stt_provider: ").Append(Yaml(r.SttProvider)).Append('\n');
        sb.Append("stt_model: ").Append(Yaml(r.SttModel)).Append('\n');
        // Transcription-only sessions have no LLM model and get neither LLM line.
        if (!string.IsNullOrEmpty(r.LlmModel))
        {
            sb.Append("llm_provider: ").Append(Yaml(r.LlmProvider)).Append('\n');
            sb.Append("llm_model: ").Append(Yaml(r.LlmModel)).Append('\n');
        }
        // The tags line must come before ai_generated, the anchor WithTags inserts in front of.
        var tagsLine = TagsLine(r.Tags);
        if (tagsLine is not null)
            sb.Append(tagsLine).Append('\n');
        sb.Append("ai_generated: true\n");
        sb.Append("---\n\n");

        // ---- Ergebnis ----
        sb.Append("# Ergebnis\n\n");
        sb.Append("> ").Append(AiNotice(r)).Append("\n\n");
        sb.Append(Normalize(r.ResultText)).Append("\n\n");

        // This body divider follows the frontmatter's closing "---", so WithTags never treats it
        // as part of the frontmatter.
        sb.Append("---\n\n");
        sb.Append("## Roh-Transkript\n\n");
        sb.Append(Normalize(r.RawTranscript)).Append('\n');

        // The marked source text is only kept for edit sessions that actually captured one.
        if (r.Workflow == Workflows.Edit && !string.IsNullOrEmpty(r.OriginalText))
        {
            sb.Append("\n## Originaltext (Markierung)\n\n");
            sb.Append(Normalize(r.OriginalText)).Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>
    /// The provenance callout in a saved note: wording per
    /// session kind — plain transcription, a KI-written text, or an edit —
    /// always naming that an AI produced the note and asking for a check.
    /// </summary>
    internal static string AiNotice(SessionRecord r)
    {
        var provenance = string.IsNullOrEmpty(r.LlmModel)
            ? "Dieses Transkript hat eine KI aus der Aufnahme geschrieben."
            : r.Workflow == Workflows.Edit
                ? "Diesen Text hat eine KI nach deiner Anweisung umgeschrieben."
                : "Diesen Text hat eine KI aus der Aufnahme geschrieben.";
        return "**Mit KI erstellt.** " + provenance + " Bitte vor dem Weitergeben prüfen – eine KI kann Fehler machen.";
    }

    /// <summary>
    /// Null becomes empty; CRLF and lone CR become LF and surrounding blank space is dropped.
    /// </summary>
    private static string Normalize(string text) => (text ?? string.Empty).ReplaceLineEndings("\n").Trim();

    internal static string Yaml(string value)
    {
        // An empty value is written as "" so the key is not left empty and read as null.
        if (string.IsNullOrEmpty(value)) return "\"\"";

        // Leading or trailing spaces, YAML indicator characters, or a leading "-" or "?" would
        // change how a plain scalar parses.
        var needsQuote = value != value.Trim()
                         || value.IndexOfAny([':', '#', '"', '\'', '\n', '\r', '\t', '{', '}', '[', ']', ',', '&', '*', '!', '|', '>', '%', '@', '`']) >= 0
                         || value.Length > 0 && (value[0] == '-' || value[0] == '?');
        if (!needsQuote)
        {
            var lower = value.ToLowerInvariant();
            // Words like "yes", "null" or a value such as "1.5" would be typed as bool, null or
            // number unless quoted.
            needsQuote = lower is "true" or "false" or "null" or "yes" or "no" or "~" || double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _);
        }

        if (!needsQuote) return value;
        // Backslashes are escaped first so the escapes added afterwards are not doubled; CR is
        // dropped and LF and tab become \n and \t.
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", string.Empty).Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
    }
}
