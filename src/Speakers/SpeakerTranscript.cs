using System.Text;
using System.Text.RegularExpressions;

namespace SpeakLord.Speakers;

/// <summary>
/// Eine Worteinheit mit Startzeit (und optionaler Endzeit), so wie Whisper sie liefert.
/// </summary>
public sealed record TimedText(double Start, double? End, string Text);

/// <summary>
/// Baut aus der Wortfolge ein Dialog-Skript mit Sprecher-Überschriften.
/// </summary>
public static partial class SpeakerTranscript
{
    /// <summary>
    /// Hours are optional and minutes may have up to three digits, so "[125:07]" parses. A dash, en
    /// dash or colon after the bracket is swallowed so it never reaches the text.
    /// </summary>
    [GeneratedRegex(@"^\[(?:(?<h>\d{1,2}):)?(?<m>\d{1,3}):(?<s>\d{2})\]\s*[-–:]?\s*(?<text>.*)$")]
    private static partial Regex TimestampLine();

    /// <summary>
    /// Zeitgestempelten Whisper-Text (<c>[mm:ss]</c> bzw. <c>[hh:mm:ss]</c> je Segment)
    /// nach Satz-Segmenten aufspalten – Text ohne Zeitstempel liefert <c>null</c>.
    /// <paramref name="offsetSeconds"/> rechnet die Zeiten eines Block-Ausschnitts auf die
    /// Gesamtaufnahme um.
    /// </summary>
    public static List<TimedText>? ParseTimestampedLines(string text, double offsetSeconds)
    {
        var lines = text.ReplaceLineEndings("\n").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0) return null;

        var items = new List<TimedText>();
        var unstamped = 0;
        foreach (var line in lines)
        {
            var match = TimestampLine().Match(line);
            if (!match.Success)
            {
                // Zeile ohne Zeitstempel: an das letzte Segment.
                unstamped++;
                // Unstamped lines before the first stamp are dropped, but they still count against
                // the half-of-lines limit in the final check.
                if (items.Count > 0) items[^1] = items[^1] with { Text = items[^1].Text + " " + line };
                continue;
            }

            var content = match.Groups["text"].Value.Trim();
            // A stamp with no text is skipped and counts as neither stamped nor unstamped.
            if (content.Length == 0) continue;
            // Example: "[1:02:05]" gives 3600 + 120 + 5 = 3725 s. Seconds are not range-checked,
            // so "[0:75]" gives 75 s.
            var seconds = (match.Groups["h"].Success ? int.Parse(match.Groups["h"].Value) : 0) * 3600
                        + int.Parse(match.Groups["m"].Value) * 60
                        + int.Parse(match.Groups["s"].Value);
            items.Add(new TimedText(offsetSeconds + seconds, null, content));
        }

        // Kaum Zeitstempel – dann ist der Text ohne Zeitstempel entstanden.
        return items.Count >= 1 && unstamped <= lines.Length / 2 ? items : null;
    }

    /// <summary>
    /// Entfernt die <c>[mm:ss]</c>-Zeitstempel am Zeilenanfang und verbindet die übrig
    /// gebliebenen Zeilen mit Leerzeichen zu einem Text.
    /// </summary>
    public static string StripTimestamps(string text)
    {
        var lines = text.ReplaceLineEndings("\n")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line =>
            {
                var match = TimestampLine().Match(line);
                return match is { Success: true } ? match.Groups["text"].Value.Trim() : line;
            })
            .Where(line => line.Length > 0);
        return string.Join(" ", lines);
    }

    /// <summary>
    /// Schreibt die Wörter (mit Start-Zeiten) in Sprecher-Abschnitten auf.
    /// <paramref name="samples"/> sammelt je Sprecher einen kurzen Anfang aus seinen
    /// Passagen.
    /// </summary>
    public static string Build(IReadOnlyList<TimedText> items, SpeakerAnalysis analysis,
                               Func<int, string> label, IDictionary<int, string>? samples = null)
    {
        var sb = new StringBuilder();
        // Starting at -2 means the first word always gets a heading, even when its speaker is -1.
        var current = -2; // -2 = noch nichts geschrieben, -1 = unbekannter Sprecher
        var firstSpeaker = analysis.Speakers.Count > 0 ? analysis.Speakers[0].Index : -1;

        for (var k = 0; k < items.Count; k++)
        {
            var item = items[k];
            var word = item.Text.Trim();
            if (word.Length == 0) continue;

            // Without an End, the window runs to the next word's start but spans at least 0.5 s,
            // and the last word gets 5 s. Example: start 10.0 with the next at 10.2 gives
            // 10.0–10.5.
            var windowEnd = item.End ?? (k + 1 < items.Count ? Math.Max(items[k + 1].Start, item.Start + 0.5) : item.Start + 5.0);
            var speaker = analysis.DominantSpeaker(item.Start, windowEnd, 1.5);
            // With no prior speaker and an empty analysis this stays -1, so label is called with
            // -1.
            if (speaker < 0)
                speaker = current >= 0 ? current : firstSpeaker; // unsicher: beim bisherigen Sprecher bleiben

            if (speaker != current)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(label(speaker)).Append(": ");
                current = speaker;
            }
            else
            {
                sb.Append(' ');
            }
            sb.Append(word);

            if (samples is not null)
            {
                // The first word is cut at 110 chars. Later words are appended only while the
                // sample is under 60 chars and not yet cut, so no sample exceeds 110 chars plus
                // the ellipsis.
                if (!samples.TryGetValue(speaker, out var sample))
                    samples[speaker] = word.Length > 110 ? word[..110] + "…" : word;
                else if (sample.Length < 60 && !sample.EndsWith('…'))
                    samples[speaker] = Shorten(sample + " " + word);
            }
        }

        return sb.ToString();
    }

    private static string Shorten(string text) => text.Length <= 110 ? text : text[..110] + "…";

    /// <summary>Ersetzt eine Sprecher-Überschrift im Text – als ganzes Wort,
    /// auch mehrfach.</summary>
    public static string ReplaceLabel(string text, string oldLabel, string newLabel)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(oldLabel) || oldLabel == newLabel) return text;
        // The lookarounds stop "Sprecher 1" from matching inside "Sprecher 10" or "Sprecher 1a".
        var pattern = @"(?<![\p{L}\p{N}])" + Regex.Escape(oldLabel) + @"(?![\p{L}\p{N}])";
        // "$" is doubled so the new label is inserted literally and never read as a group
        // reference.
        return Regex.Replace(text, pattern, newLabel.Replace("$", "$$"));
    }
}
