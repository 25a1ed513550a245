using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Speakers;

namespace SpeakLord.Services;

/// <summary>One chunk's recognized text (and timestamps), as stored in a checkpoint.</summary>
/// <param name="Model">The STT model that answered this chunk — recorded only as a cost-estimation
/// basis, so a resumed transcription charges each chunk at the model that actually processed it
/// instead of re-billing the whole recording at whatever model is configured now.</param>
public sealed record TranscribedChunk(int Index, string Text, List<TimedText>? Items, string? Model = null);

/// <summary>
/// Persists finished per-chunk transcriptions next to the recording (<c>&lt;audio&gt;.stt.json</c>)
/// so an interrupted transcription resumes after the last finished chunk. Checkpoint data stays
/// on the local machine.
/// </summary>
public sealed class TranscriptionCheckpoint
{
    public const string Extension = ".stt.json";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly string? _path;
    /// <summary>
    /// Sorted by index, so the file always lists chunks in recording order whatever order they were
    /// added in.
    /// </summary>
    private readonly SortedDictionary<int, TranscribedChunk> _chunks = new();

    private TranscriptionCheckpoint(string? path, string key)
    {
        _path = path;
        Key = key;
    }

    public string Key { get; }

    public int Count => _chunks.Count;

    public static string PathFor(string wavPath) => wavPath + Extension;

    /// <summary>
    /// The identity of the chunking + transcription settings a checkpoint is only valid for —
    /// a checkpoint cut with different chunk boundaries or a different transcription model would
    /// stitch unrelated text together.
    /// </summary>
    /// <param name="vocabulary">The structured vocabulary prompt actually sent to the model —
    /// without it in the key, editing the terms while a checkpoint exists would silently stitch
    /// together chunks transcribed under two different prompts. A short digest, not the raw
    /// text: the key is persisted in the checkpoint file and compared on the next resume, so it
    /// must not carry transcript-adjacent content.</param>
    public static string BuildKey(SttTransportMode mode, bool withTimestamps,
        IReadOnlyList<AudioChunk> chunks, string? language = null, string? vocabulary = null)
    {
        // Each chunk becomes start+duration in whole milliseconds. Two 30 s chunks give
        // "0+30000;30000+30000".
        var digest = string.Join(";", chunks.Select(c =>
            $"{c.Start.TotalMilliseconds:0}+{c.Duration.TotalMilliseconds:0}"));
        // Any change in mode, timestamps, language, vocabulary or chunk boundaries yields a
        // different key. Example of the tail: "...|text|auto|-|1|0+60000".
        return $"{mode}|{(withTimestamps ? "zeit" : "text")}|{NormalizeLanguage(language)}|" +
               $"{Fingerprint(vocabulary)}|{chunks.Count}|{digest}";
    }

    /// <summary>The language as it is keyed: lower-cased and trimmed, so "DE " and "de" resume
    /// each other's checkpoint; blank means auto-detection.</summary>
    private static string NormalizeLanguage(string? language)
    {
        var trimmed = (language ?? string.Empty).Trim().ToLowerInvariant();
        return trimmed.Length == 0 ? "auto" : trimmed;
    }

    /// <summary>A 12-hex-digit digest of <paramref name="text"/> (trimmed, UTF-8), or <c>"-"</c>
    /// when it is blank — the vocabulary forms the prompt, so this is what keys a checkpoint to
    /// the settings it was transcribed under without retaining the terms themselves.</summary>
    private static string Fingerprint(string? text)
    {
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return "-";
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(trimmed));
        // Only the first 6 hash bytes are used, giving 12 uppercase hex digits.
        return Convert.ToHexString(hash, 0, 6);
    }

    /// <summary>
    /// Loads the checkpoint stored next to <paramref name="wavPath"/>; entries only survive
    /// when the stored options <paramref name="key"/> matches, otherwise the checkpoint starts
    /// empty (and a later <see cref="Add"/> replaces the stale file).
    /// </summary>
    public static TranscriptionCheckpoint Load(string wavPath, string key)
    {
        // Without a recording path, the checkpoint lives only in memory: Add keeps entries but
        // writes nothing.
        var path = string.IsNullOrEmpty(wavPath) ? null : PathFor(wavPath);
        var checkpoint = new TranscriptionCheckpoint(path, key);
        if (path == null || !File.Exists(path))
        {
            return checkpoint;
        }

        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path, Encoding.UTF8), Json);
            // On a key mismatch, the stale file stays on disk until the first Add overwrites it.
            if (stored?.Key != key || stored.Chunks == null)
            {
                return checkpoint;
            }

            // Entries with a negative index or null text are dropped. For a repeated index, the
            // later entry wins.
            foreach (var item in stored.Chunks.Where(c => c is { Index: >= 0, Text: not null }))
            {
                checkpoint._chunks[item.Index] = item;
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // A corrupt checkpoint only costs the resumability it was meant to provide.
            Log.Warn("Zwischenstand der Transkription ist unlesbar und wird verworfen.", ex);
            return checkpoint;
        }

        return checkpoint;
    }

    public bool TryGet(int index, out TranscribedChunk chunk) => _chunks.TryGetValue(index, out chunk!);

    /// <summary>Records a finished chunk and flushes the whole checkpoint atomically.</summary>
    public void Add(TranscribedChunk chunk)
    {
        // Updated before writing, so a failed write still lets TryGet return this chunk for the
        // rest of the run.
        _chunks[chunk.Index] = chunk;
        if (_path == null)
        {
            return;
        }

        try
        {
            // Writing to a temporary file and then moving it over the target means an interrupted
            // write leaves the previous checkpoint intact.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Stored(Key, _chunks.Values.ToList()), Json),
                new UTF8Encoding(false));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unsaved checkpoint only costs resumability, never the transcription itself.
            Log.Warn("Zwischenstand der Transkription konnte nicht gespeichert werden.", ex);
        }
    }

    /// <summary>Removes the checkpoint once the transcription completed and no recovery pass needs it.</summary>
    public static void Delete(string wavPath)
    {
        if (string.IsNullOrEmpty(wavPath))
        {
            return;
        }

        // Also removes a temporary file left over from an interrupted write.
        foreach (var path in new[] { PathFor(wavPath), PathFor(wavPath) + ".tmp" })
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warn($"Zwischenstand {path} konnte nicht gelöscht werden.", ex);
            }
        }
    }

    /// <summary>On-disk shape: the options key plus the completed chunks.</summary>
    private sealed record Stored(string Key, List<TranscribedChunk> Chunks);
}
