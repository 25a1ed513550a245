/*
 * Transcribes audio chunks in order, answering each from the checkpoint when it holds that index
 * and otherwise calling the API and saving the result back before moving on. Each chunk sent is
 * passed the end of the previous non-empty text as `tail`. With timestamps requested, per-chunk
 * times are shifted into recording time by the chunk's start. Model usage is tallied for both
 * reused and fresh chunks.
 */
using SpeakLord.Models;
using SpeakLord.Speakers;

namespace SpeakLord.Services;

/// <summary>Outcome of a checkpointed, resumable per-chunk STT pass.</summary>
/// <param name="Reused">How many chunks were answered from an existing checkpoint rather than sent.</param>
public sealed record ChunkedTranscript(
    List<string> Parts, List<TimedText> Timed, bool AnyTimestamps, int Reused);

/// <summary>
/// The per-chunk STT pass with a durable checkpoint: every finished chunk is persisted, so an
/// interrupted transcription resumes after the last finished chunk instead of transcribing
/// again from zero.
/// </summary>
public static class ChunkedTranscriber
{
    public static async Task<ChunkedTranscript> RunAsync(OpenAiClientService api,
        SttConfig stt, IReadOnlyList<AudioChunk> chunks, bool withTimestamps,
        TranscriptionCheckpoint checkpoint, ModelUsage usage, Action<int>? onChunkStarting,
        CancellationToken ct)
    {
        var parts = new List<string>(chunks.Count);
        var timed = new List<TimedText>();
        var anyTimestamps = false;
        var reused = 0;
        string? tail = null;

        for (var i = 0; i < chunks.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var chunk = chunks[i];

            string text;
            List<TimedText>? items;
            // Stored text still updates `tail` below, so a resumed run passes the same preceding
            // text a continuous run would.
            if (checkpoint.TryGet(i, out var stored))
            {
                text = stored.Text;
                items = stored.Items;
                reused++;
                if (!string.IsNullOrEmpty(stored.Model))
                {
                    usage?.Add(stored.Model!);
                }
            }
            else
            {
                onChunkStarting?.Invoke(i);
                // A fresh tally per chunk makes its last model this chunk's own, which the
                // checkpoint records.
                var chunkUsage = new ModelUsage();
                if (withTimestamps)
                {
                    var result = await api.TranscribeTimedAsync(stt, chunk, tail, ct, chunkUsage);
                    text = result.Text.Trim();
                    items = result.Items;
                }
                else
                {
                    text = (await api.TranscribeAsync(stt, chunk, tail, ct, chunkUsage, true)).Trim();
                    items = null;
                }

                foreach (var usedModel in chunkUsage.Models)
                {
                    usage?.Add(usedModel);
                }

                var finished = new TranscribedChunk(i, text, items,
                    chunkUsage.Models.Count > 0 ? chunkUsage.Models[^1] : null);
                // `CancellationToken.None` keeps cancellation from skipping the save of a chunk
                // already transcribed.
                await Task.Run(() => checkpoint.Add(finished), CancellationToken.None);
            }

            if (withTimestamps)
            {
                // A chunk starting at 60 s with an item at 1.5–3.0 s gives 61.5–63.0 s.
                var offset = chunk.Start.TotalSeconds;
                if (items != null)
                {
                    anyTimestamps = true;
                    timed.AddRange(items.Select(item => new TimedText(
                        offset + item.Start,
                        item.End + offset, item.Text)));
                }
                else if (text.Length > 0)
                {
                    // Without timed items, the whole chunk becomes one span.
                    timed.Add(new TimedText(offset, offset + chunk.Duration.TotalSeconds, text));
                }
            }

            if (text.Length > 0)
            {
                parts.Add(text);
                // For a 350-character text, `tail` is its last 200 characters. Empty text keeps
                // the previous `tail`.
                tail = text.Length <= 200 ? text : text[^200..];
            }
        }

        return new ChunkedTranscript(parts, timed, anyTimestamps, reused);
    }
}
