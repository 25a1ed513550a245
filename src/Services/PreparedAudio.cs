/*
 * Holds a recording split into chunks, each with a path, start offset, duration and format.
 * Cleanup deletes the chunk files while sparing the source file.
 */
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SpeakLord.Infrastructure;

namespace SpeakLord.Services;

public sealed record AudioChunk(string Path, TimeSpan Start, TimeSpan Duration, string Format)
{
    /// <summary>
    /// Only "m4a" and "mp3" have their own types. Any other format string maps to audio/wav.
    /// </summary>
    public string MimeType => Format == "m4a" ? "audio/mp4" : Format == "mp3" ? "audio/mpeg" : "audio/wav";
}

public sealed class PreparedAudio
{
    private readonly string _sourcePath;

    public PreparedAudio(string sourcePath, IReadOnlyList<AudioChunk> chunks)
    {
        _sourcePath = sourcePath;
        Chunks = chunks;
    }

    public IReadOnlyList<AudioChunk> Chunks { get; }

    /// <summary>Gelieferte Zwischenstücke löschen — niemals die Originalaufnahme.</summary>
    public void Cleanup()
    {
        foreach (var chunk in Chunks)
        {
            // A chunk may be the source file itself. The comparison ignores case, as Windows paths
            // do.
            if (string.Equals(chunk.Path, _sourcePath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Each delete is tried separately, so one failure does not stop the rest.
            try { File.Delete(chunk.Path); }
            catch (Exception ex) { Log.Warn($"Chunk {chunk.Path} konnte nicht gelöscht werden.", ex); }
        }
    }
}
