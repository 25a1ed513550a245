// Stand-in server (tests and tries on this machine): the answers it computes from each request.
// Audio: the stretches of sound in a WAV become one German sentence each; other files are described
// by their size. Chat: multimodal transcription, edit, dictation clean-up, connection test, echo.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SpeakLord.Stubs;

/// <summary>One stretch of sound: times in seconds, mean loudness in dBFS, its sentence.</summary>
public sealed record Stretch(double Start, double End, int LoudnessDb, string Sentence);

/// <summary>What the stand-in "hears" in an audio file.</summary>
public sealed record Audio(double Duration, IReadOnlyList<Stretch> Stretches)
{
    private const double FrameSeconds = 0.05, MinGapSeconds = 0.3, Threshold = 0.01; // ≈ -40 dBFS

    public string Text => string.Join(" ", Stretches.Select(s => s.Sentence));

    public static Audio Analyze(byte[] bytes, string format)
    {
        if (ReadWav(bytes) is not { } wav) return Describe(bytes.Length, format);
        var (samples, rate) = wav;
        var stretches = new List<(int From, int To, double SumSquares)>(); // frame indexes, To exclusive
        int frame = Math.Max(1, (int)(rate * FrameSeconds)), gapFrames = (int)Math.Ceiling(MinGapSeconds / FrameSeconds);
        for (int f = 0; f * frame < samples.Length; f++)
        {
            int from = f * frame, count = Math.Min(frame, samples.Length - from);
            double sum = 0;
            for (int i = from; i < from + count; i++) sum += samples[i] * samples[i];
            if (Math.Sqrt(sum / count) < Threshold) continue;
            // A gap shorter than 0.3 s merges into the previous stretch.
            if (stretches.Count > 0 && f - stretches[^1].To < gapFrames)
                stretches[^1] = (stretches[^1].From, f + 1, stretches[^1].SumSquares + sum);
            else
                stretches.Add((f, f + 1, sum));
        }
        double duration = (double)samples.Length / rate;
        var result = stretches.Select((s, i) =>
        {
            double start = s.From * FrameSeconds, end = Math.Min(duration, s.To * FrameSeconds);
            int n = Math.Min(samples.Length, s.To * frame) - s.From * frame;
            int db = (int)Math.Round(20 * Math.Log10(Math.Max(1e-9, Math.Sqrt(s.SumSquares / n))));
            return new Stretch(start, end, db,
                $"Abschnitt {i + 1} von {Num(start)} bis {Num(end)} Sekunden, mittlere Lautstärke {db} dBFS.");
        }).ToList();
        return new Audio(duration, result);
    }

    /// <summary>A compressed file (m4a, mp3) is not decoded: one stretch describes its size; the
    /// duration is estimated at 128 kbit/s.</summary>
    private static Audio Describe(int length, string format)
    {
        if (length == 0) return new Audio(0, []);
        double duration = Math.Round(length / 16000.0, 1);
        var name = format.Length > 0 ? format : "unbekannt";
        return new Audio(duration, [new Stretch(0, duration, 0, $"Audiodatei im Format {name} mit {length} Bytes.")]);
    }

    public JsonObject ToVerboseJson(string language)
    {
        var segments = new JsonArray();
        var words = new JsonArray();
        foreach (var (s, i) in Stretches.Select((s, i) => (s, i)))
        {
            segments.Add(new JsonObject { ["id"] = i, ["start"] = s.Start, ["end"] = s.End, ["text"] = " " + s.Sentence });
            // The words are spread evenly over their stretch.
            var tokens = s.Sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            double step = (s.End - s.Start) / tokens.Length;
            for (int w = 0; w < tokens.Length; w++)
                words.Add(new JsonObject { ["word"] = tokens[w], ["start"] = Math.Round(s.Start + w * step, 3), ["end"] = Math.Round(s.Start + (w + 1) * step, 3) });
        }
        return new JsonObject
        {
            ["task"] = "transcribe", ["language"] = language, ["duration"] = Math.Round(Duration, 3),
            ["text"] = Text, ["segments"] = segments, ["words"] = words,
        };
    }

    /// <summary>Lines "[MM:SS] sentence", as the timestamp instruction of the multimodal prompt asks.</summary>
    public string TimestampedLines() => string.Join("\n", Stretches.Select(s =>
        $"[{(int)s.Start / 60:00}:{(int)s.Start % 60:00}] {s.Sentence}"));

    /// <summary>German decimal comma, one place: 1.25 → "1,3".</summary>
    private static string Num(double value) => value.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');

    /// <summary>Mono samples in [-1, 1] from a RIFF/WAVE file (PCM 8/16/24/32 bit or 32-bit float,
    /// any rate and channel count), or null if the bytes are no such WAV.</summary>
    private static (float[] Samples, int Rate)? ReadWav(byte[] b)
    {
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
        int formatTag = 0, channels = 0, rate = 0, bits = 0;
        for (int pos = 12; pos + 8 <= b.Length;)
        {
            var id = Encoding.ASCII.GetString(b, pos, 4);
            long size = BitConverter.ToUInt32(b, pos + 4);
            int body = pos + 8;
            if (id == "fmt " && body + 16 <= b.Length)
            {
                formatTag = BitConverter.ToUInt16(b, body);
                channels = BitConverter.ToUInt16(b, body + 2);
                rate = BitConverter.ToInt32(b, body + 4);
                bits = BitConverter.ToUInt16(b, body + 14);
                // WAVE_FORMAT_EXTENSIBLE: the real tag is the start of the sub-format GUID.
                if (formatTag == 0xFFFE && size >= 26 && body + 26 <= b.Length) formatTag = BitConverter.ToUInt16(b, body + 24);
            }
            else if (id == "data")
            {
                if (channels == 0 || rate <= 0 || bits % 8 != 0 || bits == 0) return null;
                bool isFloat = formatTag == 3 && bits == 32;
                if (!isFloat && formatTag != 1) return null;
                // A streamed header may claim more data than there is.
                int length = (int)Math.Min(size, b.Length - body), width = bits / 8, frames = length / (width * channels);
                var samples = new float[frames];
                for (int f = 0; f < frames; f++)
                {
                    double sum = 0;
                    for (int c = 0; c < channels; c++)
                        sum += Sample(b, body + (f * channels + c) * width, bits, isFloat);
                    samples[f] = (float)(sum / channels);
                }
                return (samples, rate);
            }
            pos = (int)Math.Min(b.Length, body + size + (size & 1)); // chunks are word-aligned
        }
        return null;
    }

    private static double Sample(byte[] b, int at, int bits, bool isFloat) => isFloat ? BitConverter.ToSingle(b, at) : bits switch
    {
        8 => (b[at] - 128) / 128.0,
        16 => BitConverter.ToInt16(b, at) / 32768.0,
        24 => ((b[at] | (b[at + 1] << 8) | (b[at + 2] << 16)) << 8 >> 8) / 8388608.0,
        32 => BitConverter.ToInt32(b, at) / 2147483648.0,
        _ => 0,
    };
}

/// <summary>The content of a chat completion, computed from the messages (see PromptBuilder).</summary>
public static partial class Chat
{
    private const string TestPrompt = "Antworte ausschließlich mit dem Wort: OK";

    /// <summary>Returns the answer and the number of prompt characters (for the token counts).</summary>
    public static (string Content, int PromptChars) Answer(JsonObject body)
    {
        var system = new StringBuilder();
        string user = "";
        JsonObject? audio = null;
        int chars = 0;
        foreach (var message in (body["messages"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var role = message["role"]?.ToString();
            var text = new StringBuilder();
            if (message["content"] is JsonArray parts)
                foreach (var part in parts.OfType<JsonObject>())
                {
                    if (part["type"]?.ToString() == "input_audio") audio = part["input_audio"] as JsonObject;
                    else text.Append(part["text"]?.ToString());
                }
            else text.Append(message["content"]?.ToString());
            chars += text.Length;
            if (role == "system") system.Append(text).Append('\n');
            else if (role == "user") user = text.ToString();
        }
        return (Content(system.ToString(), user, audio), chars);
    }

    private static string Content(string system, string user, JsonObject? audio)
    {
        if (audio is not null)
        {
            var bytes = Convert.FromBase64String(audio["data"]?.ToString() ?? "");
            var heard = Audio.Analyze(bytes, audio["format"]?.ToString() ?? "");
            if (heard.Stretches.Count == 0)
                return NoSpeechMarker().Match(user) is { Success: true } m ? m.Groups[1].Value : "[KEINE SPRACHE]";
            return user.Contains("[MM:SS]") ? heard.TimestampedLines() : heard.Text;
        }
        if (Between(user, "original_text") is { } original && Between(user, "instruction") is { } instruction)
            return Edit(original, instruction.Trim());
        if (Between(user, "transcript") is { } transcript)
            return CleanUp(transcript, system.Contains("nach Sprechern gegliedert"));
        if (user.Trim() == TestPrompt) return "OK";
        return user;
    }

    /// <summary>"ersetze „A“ durch „B“" (any number of them), "Großbuchstaben"; otherwise unchanged.</summary>
    private static string Edit(string original, string instruction)
    {
        var result = original;
        foreach (Match m in Replace().Matches(instruction))
            result = result.Replace(m.Groups["a"].Value, m.Groups["b"].Value);
        if (instruction.Contains("Großbuchstaben", StringComparison.OrdinalIgnoreCase))
            result = result.ToUpperInvariant();
        return result;
    }

    /// <summary>Whitespace collapsed, first letter upper-case, a final period. With speaker labels,
    /// each line is cleaned on its own, its "Label:" kept as it is, and the line breaks stay.</summary>
    private static string CleanUp(string transcript, bool speakerLabels)
    {
        if (!speakerLabels) return Sentence(Whitespace().Replace(transcript, " ").Trim());
        return string.Join("\n", transcript.Trim().Split('\n').Select(line =>
            Label().Match(line.Trim()) is { Success: true } m
                ? m.Groups["label"].Value + ": " + Sentence(Whitespace().Replace(m.Groups["rest"].Value, " ").Trim())
                : Sentence(Whitespace().Replace(line, " ").Trim())));
    }

    private static string Sentence(string text)
    {
        if (text.Length == 0) return text;
        text = char.ToUpper(text[0], CultureInfo.InvariantCulture) + text[1..];
        return ".!?…:;\"“”»)".Contains(text[^1]) ? text : text + ".";
    }

    /// <summary>The text between &lt;tag&gt; and &lt;/tag&gt;, without the line breaks PromptBuilder adds.</summary>
    private static string? Between(string text, string tag)
    {
        int open = text.IndexOf('<' + tag + '>', StringComparison.Ordinal);
        int close = text.LastIndexOf("</" + tag + '>', StringComparison.Ordinal);
        if (open < 0 || close < open) return null;
        var inner = text[(open + tag.Length + 2)..close];
        if (inner.StartsWith('\n')) inner = inner[1..];
        return inner.EndsWith('\n') ? inner[..^1] : inner;
    }

    [GeneratedRegex("ersetze\\s*[„\"“»](?<a>.+?)[“\"”«]\\s*durch\\s*[„\"“»](?<b>.*?)[“\"”«]", RegexOptions.IgnoreCase)]
    private static partial Regex Replace();

    [GeneratedRegex(@"antworte exakt mit (\[[^\]]+\])")]
    private static partial Regex NoSpeechMarker();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    [GeneratedRegex(@"^(?<label>[^:]{1,40}):\s*(?<rest>.*)$")]
    private static partial Regex Label();
}
