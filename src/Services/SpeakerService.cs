/*
 * Connects speaker analysis of a recording with the stored voice profiles and the session history.
 * Analyze detects the speakers, matches their embeddings to existing profiles or creates new ones,
 * and saves listening clips for unnamed ones. CompleteSession later books the session into those
 * profiles and reapplies changed names. Rename renames or merges a profile, and
 * ReplaceLabelInSessions then rewrites the label in saved transcripts and Markdown files. The clip
 * helpers cut 16-bit mono WAV excerpts from the session audio and fall back to the clip stored for
 * each profile.
 */
using NAudio.Wave;
using NAudio.Utils;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Speakers;

namespace SpeakLord.Services;

/// <summary>
/// Pairs a display label as it was at analysis time with the stored profile's current name.
/// </summary>
public sealed record SpeakerLabelChange(string OldLabel, string NewLabel);

/// <summary>
/// Verbindet Erkennung, Profildatenbank und Session-Historie zu einem
/// Arbeitsablauf. Weder WPF noch die Diktier-Pipeline liegen hier im Weg.
/// </summary>
public sealed class SpeakerService
{
    private readonly StorageService _storage;
    private readonly HistoryStore _history;
    private readonly SpeakerProfileStore _profiles;

    public SpeakerService(StorageService storage, HistoryStore history, SpeakerProfileStore profiles)
    {
        _storage = storage;
        _history = history;
        _profiles = profiles;
    }

    public SpeakerProfileStore Profiles => _profiles;

    public static bool ModelsInstalled => SpeakerModels.AreInstalled;

    /// <summary>
    /// Arbeitet auf Hintergrund-Thread. Null, wenn nur ein Sprecher im Material steckt.
    /// </summary>
    public SessionSpeakers? Analyze(string wavPath, Action<double> progress, CancellationToken ct)
    {
        var analysis = new SpeakerAnalyzer().Analyze(wavPath, progress, ct);
        // With fewer than two speakers, no profile is created and no clip is written.
        if (analysis.Speakers.Count < 2) return null;

        var profiles = _profiles.GetAll();
        // A setting of 0.99 is used as 0.95, and 0.1 is used as 0.2.
        float threshold = Math.Clamp(_storage.Settings.SpeakerMatchThreshold, 0.2f, 0.95f);
        var assignment = SpeakerMatcher.Assign(
            analysis.Speakers.Select(s => s.Embedding).ToList(),
            profiles.Select(p => p.Embedding).ToList(),
            threshold);

        var result = new Dictionary<int, SpeakerProfile>();
        for (int i = 0; i < analysis.Speakers.Count; i++)
        {
            var speaker = analysis.Speakers[i];
            if (speaker.Embedding is null) continue;
            // A non-negative entry is an index into profiles. A negative one creates a new profile
            // from this embedding. Speakers skipped for a missing embedding get no entry, so Label
            // shows them as UnknownLabel.
            var matched = assignment[i] >= 0 ? profiles[assignment[i]] : _profiles.Create(speaker.Embedding);
            result[speaker.Index] = matched;
            // Each time a speaker maps to an unnamed profile, that profile's stored clip is
            // overwritten with one from this recording.
            if (!matched.IsNamed && speaker.Clip is not null)
            {
                ExportClip(wavPath, speaker.Clip.Value, matched.Id);
            }
        }
        Log.Info($"Sprecher: {result.Count} zugeordnet, davon {assignment.Count(a => a >= 0)} wiedererkannt.");
        return new SessionSpeakers(analysis, result);
    }

    /// <summary>
    /// Bucht die Stimmproben einer abgeschlossenen Session in die Profile.
    /// Wird für jede Bestätigung erneut gefahren – nachgebesserte Namen gehen so
    /// nicht verloren, und Stimmproben werden nicht mehrfach eingerechnet.
    /// </summary>
    public IReadOnlyList<SpeakerLabelChange> CompleteSession(SessionSpeakers speakers, long sessionId,
        double embeddingWeight = 1.0)
    {
        // Profiles already linked to this session receive a null embedding below. A repeated
        // confirmation therefore does not count the same voice sample twice, while newly linked
        // profiles still get it.
        var previous = _profiles.UnlinkSession(sessionId).ToHashSet();
        // Reloading picks up renames or merges made in the editor after Analyze.
        var allProfiles = _profiles.GetAll().ToDictionary(p => p.Id);
        var mergedLabels = new List<SpeakerLabelChange>();
        foreach (var speaker in speakers.Analysis.Speakers)
        {
            if (!speakers.Profiles.TryGetValue(speaker.Index, out var profile)) continue;
            if (!allProfiles.TryGetValue(profile.Id, out var reread))
            {
                // Zwischen Editor und Speichern entfernt. Die Session
                // bleibt erhalten; nur ihre Profilverknuepfung entfaellt.
                speakers.Profiles.Remove(speaker.Index);
                Log.Info($"Stimmprofil {profile.Id} gibt es nicht mehr – die Session wird nicht mit ihm verknüpft.");
                continue;
            }
            // The old label is kept so that this session's saved texts can be rewritten after the
            // loop.
            if (!string.Equals(profile.Name, reread.Name, StringComparison.Ordinal))
                mergedLabels.Add(new(profile.Name, reread.Name));
            speakers.Profiles[speaker.Index] = reread;
            float[]? embedding = previous.Contains(reread.Id) ? null : speaker.Embedding;
            speakers.Samples.TryGetValue(speaker.Index, out var sample);
            try
            {
                // A failure for one speaker is logged, and the remaining speakers are still
                // booked.
                _profiles.RecordSession(
                    reread,
                    sessionId,
                    embedding,
                    speaker.SpeechSeconds,
                    sample ?? string.Empty,
                    speaker.Clip,
                    embeddingWeight);
            }
            catch (Exception ex)
            {
                Log.Warn($"Session konnte nicht beim Stimmprofil {reread.Id} verbucht werden.", ex);
            }
        }
        // Runs only after all speakers are relinked, so profiles this session still uses are
        // linked again before the check.
        _profiles.DeleteIfOrphaned(previous);
        foreach (var change in mergedLabels)
            ReplaceLabelInSessions(new[] { sessionId }, change.OldLabel, change.NewLabel);
        return mergedLabels;
    }

    /// <summary>Ersetzt geänderte Zuordnungen in nachträglichen Transkriptionsversionen.</summary>
    public static string? ApplyLabelChanges(string? text, IEnumerable<SpeakerLabelChange> changes)
    {
        // Changes apply in order, so A→B followed by B→C ends at C.
        foreach (var change in changes)
            text = SpeakerTranscript.ReplaceLabel(text, change.OldLabel, change.NewLabel);
        return text;
    }

    /// <summary>Hörprobe eines Sprechers für das Profil-Fenster (16-kHz-mono-WAV).</summary>
    public static byte[]? LoadClip(SessionSpeaker speaker, string? sessionAudioPath)
    {
        // Cutting from the session audio is preferred. If that audio is missing or the cut fails,
        // the profile's stored clip is used, and null means neither exists.
        if (speaker.Clip is { } clip && !string.IsNullOrEmpty(sessionAudioPath) && File.Exists(sessionAudioPath))
        {
            var wav = ExtractClip(sessionAudioPath, clip);
            if (wav is not null) return wav;
        }
        // Fallback auf den gespeicherten Beispielclip.
        var clipPath = SpeakerProfileStore.ClipPath(speaker.Profile.Id);
        try { return File.Exists(clipPath) ? File.ReadAllBytes(clipPath) : null; }
        catch (Exception ex) { Log.Warn("Hörprobe konnte nicht gelesen werden.", ex); return null; }
    }

    /// <summary>
    /// Checks the same two sources as LoadClip without reading any audio.
    /// </summary>
    public static bool HasClip(SessionSpeaker speaker, string? sessionAudioPath) =>
        speaker.Clip is not null && !string.IsNullOrEmpty(sessionAudioPath) && File.Exists(sessionAudioPath)
        || File.Exists(SpeakerProfileStore.ClipPath(speaker.Profile.Id));

    /// <summary>Benennt ein Profil um – führt bei vorhandenem gleichnamigen Profil zusammen.</summary>
    public string Rename(long profileId, string newName)
    {
        var name = newName.Trim();
        var profiles = _profiles.GetAll();
        var current = profiles.FirstOrDefault(p => p.Id == profileId);
        // An unknown id returns an empty string and an empty name changes nothing. Both cases
        // return without touching the store.
        if (current is null || name.Length == 0) return current?.Name ?? string.Empty;
        string oldLabel = current.Name;
        // Read before Merge or Rename runs, so the list holds the sessions linked to this profile
        // beforehand.
        var sessionIds = _profiles.GetSessionIds(profileId);
        // Renaming to "anna" while a named "Anna" exists merges into that profile and adopts its
        // spelling "Anna".
        var target = profiles.FirstOrDefault(p => p.Id != profileId && p.IsNamed
            && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (target is not null)
        {
            _profiles.Merge(profileId, target.Id);
            name = target.Name;
            Log.Info($"Stimmprofil {profileId} mit {target.Id} zusammengeführt.");
        }
        else _profiles.Rename(profileId, name);
        // The ordinal comparison means a case-only rename such as "anna" to "Anna" still rewrites
        // the transcripts.
        if (!string.Equals(oldLabel, name, StringComparison.Ordinal))
            ReplaceLabelInSessions(sessionIds, oldLabel, name);
        return name;
    }

    /// <summary>Zieht eine Umbenennung in den Transkripten der bereits gespeicherten Sessions nach.</summary>
    private void ReplaceLabelInSessions(IEnumerable<long> sessionIds, string oldLabel, string newLabel)
    {
        foreach (var id in sessionIds)
        {
            // Sessions are handled one by one. A failure is logged and the loop moves on to the
            // next session.
            try
            {
                var record = _history.Get(id);
                if (record is null) continue;
                record.RawTranscript = SpeakerTranscript.ReplaceLabel(record.RawTranscript, oldLabel, newLabel);
                record.ResultText = SpeakerTranscript.ReplaceLabel(record.ResultText, oldLabel, newLabel);
                // Erst die Datenbank, dann das Markdown: scheitert die Datei, ist sie nur
                // alt – nicht widersprüchlich. Andersherum stünde die History auf dem alten Namen.
                _history.Save(record);
                if (!string.IsNullOrEmpty(record.MarkdownPath) && File.Exists(record.MarkdownPath))
                {
                    var text = File.ReadAllText(record.MarkdownPath, System.Text.Encoding.UTF8);
                    var updated = SpeakerTranscript.ReplaceLabel(text, oldLabel, newLabel);
                    // The reference check skips the full comparison when ReplaceLabel returned the
                    // same instance. The file is only written when the text actually changed.
                    if (!ReferenceEquals(text, updated) && text != updated)
                        FileOps.WriteAllTextAtomic(record.MarkdownPath, updated);
                }
            }
            catch (Exception ex) { Log.Warn($"Sprecher-Name konnte in Session {id} nicht nachgezogen werden.", ex); }
        }
    }

    private static void ExportClip(string wavPath, (double Start, double End) clip, long profileId)
    {
        try
        {
            var wav = ExtractClip(wavPath, clip);
            if (wav is not null) File.WriteAllBytes(SpeakerProfileStore.ClipPath(profileId), wav);
        }
        catch (Exception ex) { Log.Warn("Hörprobe konnte nicht gespeichert werden.", ex); }
    }

    /// <summary>Importierte Embeddings tragen das Profil, bleiben aber schwächer als eigene Sessionproben.</summary>
    public const double ImportedEmbeddingWeight = 0.25;

    internal static byte[]? ExtractClip(string wavPath, (double Start, double End) clip)
    {
        try
        {
            using var reader = new WavSampleReader(wavPath);
            // At 16000 Hz, a clip from 1.5 s to 4.0 s gives start frame 24000 and 40000 samples,
            // which is 80000 bytes of PCM.
            long startFrame = (long)(clip.Start * AudioCaptureService.TargetSampleRate);
            int length = (int)((clip.End - clip.Start) * AudioCaptureService.TargetSampleRate);
            if (length <= 0) return null;
            var samples = reader.Read(startFrame, length);
            var pcm = new byte[length * 2];
            for (int i = 0; i < length; i++)
            {
                // Scaling by 32768 and clamping turns 1.0 into 32767 instead of overflowing. The
                // bytes are written low byte first.
                var value = (short)Math.Clamp(samples[i] * 32768f, short.MinValue, short.MaxValue);
                pcm[i * 2] = (byte)value;
                pcm[i * 2 + 1] = (byte)(value >> 8);
            }
            using var buffer = new MemoryStream();
            // IgnoreDisposeStream keeps the buffer open when the writer is disposed. Disposing the
            // writer completes the header before ToArray copies the data.
            using (var writer = new WaveFileWriter(new IgnoreDisposeStream(buffer), new WaveFormat(AudioCaptureService.TargetSampleRate, 16, 1)))
                writer.Write(pcm, 0, pcm.Length);
            return buffer.ToArray();
        }
        catch (Exception ex) { Log.Warn("Hörprobe konnte nicht aus der Aufnahme geschnitten werden.", ex); return null; }
    }

}
