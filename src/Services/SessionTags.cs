using SpeakLord.Models;

namespace SpeakLord.Services;

/// <summary>
/// Kurzes, dauerhaftes Kennzeichen für eine Session (z.B. Projekt oder Kunde).
/// Ein Schlagwort ist das, wonach man am Ende sucht – die Datei wandert dafür
/// in einen Ordner mit eben diesem Namen.
/// </summary>
public static class SessionTags
{
    public const int MaxLength = 60;
    /// <summary>Das Schlagwort für Sessions des Bearbeiten-Ablaufs.</summary>
    public const string EditTag = "Edit";

    /// <summary>Kürzt und glättet ein Schlagwort, ohne es zu verfälschen.</summary>
    public static string Clean(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return string.Empty;
        // Commas and semicolons become spaces, and runs of whitespace collapse to one space: "
        // a,,b ;c " becomes "a b c".
        var joined = string.Join(' ', tag.Replace(',', ' ').Replace(';', ' ')
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // The tag is cut at 60 characters, then trailing spaces are trimmed, so the result can be
        // shorter than 60.
        return joined.Length <= MaxLength ? joined : joined[..MaxLength].TrimEnd();
    }

    /// <summary>Vergleichsschlüssel: Groß-/Kleinschreibung ignorieren, keine Dopplung.</summary>
    public static string Key(string? tag) => Clean(tag).ToLowerInvariant();

    public static List<string> CleanList(IEnumerable<string> tags)
    {
        var seen = new HashSet<string>();
        var result = new List<string>();
        foreach (var raw in tags)
        {
            var tag = Clean(raw);
            // Empty tags are skipped. Among tags that differ only in case, the first spelling is
            // kept.
            if (tag.Length > 0 && seen.Add(Key(tag))) result.Add(tag);
        }
        return result;
    }

    /// <summary>Zerlegt kommagetrennte Eingabe in saubere Schlagworte.</summary>
    public static List<string> Parse(string? input) =>
        CleanList((input ?? string.Empty).Split(new[] { ',', ';', '\n' },
            StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Schlagworte einer frischen Session aus Modus und Ablauf; eine leere Liste = keins.</summary>
    public static List<string> DefaultTags(VoiceMode? mode, string? workflow)
    {
        // The edit workflow always gets "Edit", whatever the mode. The meeting workflow, no mode,
        // or a meeting mode gives no tags.
        if (workflow == Workflows.Edit) return new List<string> { EditTag };
        if (workflow == Workflows.Meeting || mode is null || mode.MeetingMode) return new List<string>();
        return CleanList(new[] { mode.EffectiveTag });
    }

    /// <summary>Schlagworte der Session neu setzen und ihre Datei nachziehen (Ordner + Kopfzeile).</summary>
    public static void Apply(HistoryStore history, string exportRoot, long sessionId, IEnumerable<string> tags)
    {
        // Tags are stored first, so the rebuilt file reflects the stored tags.
        history.SetTags(sessionId, tags);
        UpdateFiles(history, exportRoot, new[] { sessionId });
    }

    /// <summary>Baut die Markdown-Dateien der Sessions aus ihren aktuellen Daten neu.</summary>
    public static int UpdateFiles(HistoryStore history, string exportRoot, IEnumerable<long> sessionIds)
    {
        int failed = 0;
        foreach (var id in sessionIds)
        {
            try
            {
                var record = history.Get(id);
                // Sessions without a Markdown file are skipped and not counted as failures.
                if (record is null || string.IsNullOrEmpty(record.MarkdownPath)) continue;
                var retaggedPath = MarkdownExportService.Retag(record, exportRoot);
                // The record is only saved when the path really changed. A change in case alone,
                // or a null result, leaves it as it is.
                if (retaggedPath is not null && !string.Equals(retaggedPath, record.MarkdownPath, StringComparison.OrdinalIgnoreCase))
                {
                    record.MarkdownPath = retaggedPath;
                    history.Save(record);
                }
            }
            catch (Exception ex)
            {
                failed++;
                Infrastructure.Log.Warn($"Markdown-Datei von Session {id} konnte nicht angepasst werden.", ex);
            }
        }
        // Returns the number of failed sessions. One failure does not stop the rest.
        return failed;
    }

    /// <summary>
    /// Ordnername eines Schlagworts. Nur was Windows verbietet wird geglättet – die
    /// Schreibweise bleibt erhalten.
    /// </summary>
    public static string FolderName(string tag)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(tag.Length);
        foreach (var ch in Clean(tag))
            sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '-' : ch);
        // Forbidden characters become '-', and trailing dots and spaces are removed. An empty tag
        // gives an empty name.
        var name = sb.ToString().Trim().TrimEnd('.', ' ');
        // A reserved name gets a prefix, so "CON" becomes "_CON".
        return IsReservedDeviceName(name) ? "_" + name : name;
    }

    /// <summary>NUL, COM1, CON.txt … – als Ordnername aufzulösen ist für Windows ein Gerätename.</summary>
    internal static bool IsReservedDeviceName(string name)
    {
        int dot = name.IndexOf('.');
        // Only the part before the first dot counts, so "con.txt" is reserved too.
        var stem = (dot < 0 ? name : name[..dot]).TrimEnd(' ').ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$") return true;
        // The digit must be the fourth character: "COM1" and "LPT³" match, "COM10" does not.
        return stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) &&
               (stem[3] is >= '0' and <= '9' or '¹' or '²' or '³');
    }
}
