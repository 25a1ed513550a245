/*
 * Turns a mono 16-bit PCM recording into one or more upload-ready chunks, each tagged with its
 * start offset and length within the recording. Prepare picks a Media Foundation encoder for the
 * transport mode, derives a maximum chunk length from the byte and duration limits, plans cut
 * points at quiet spots, and encodes each range, splitting again when an encoded file still
 * exceeds the byte limit. If encoding fails for any reason other than cancellation, the chunks
 * written so far are cleaned up and the recording is cut into plain WAV chunks instead. Media
 * Foundation is started at most once per process through a shared lock and flag.
 */
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SpeakLord.Services;

/// <summary>
/// Wandelt die rohe 16-kHz-WAV-Aufnahme in eine komprimierte Datei und teilt
/// sie, falls nötig, an leisen Stellen in mehrere Chunks auf. Jeder Chunk
/// behält seinen Zeitversatz innerhalb der Aufnahme.
/// </summary>
public sealed class AudioProcessingService
{
    /// <summary>
    /// Per-mode limits for a single chunk: Standard allows 20 MiB and 20 minutes, the other mode 10
    /// MiB and 10 minutes.
    /// </summary>
    public const long StandardMaxBytes = 20L * 1024 * 1024;
    public const long MultimodalMaxBytes = 10L * 1024 * 1024;
    public static readonly TimeSpan StandardMaxDuration = TimeSpan.FromMinutes(20);
    public static readonly TimeSpan MultimodalMaxDuration = TimeSpan.FromMinutes(10);

    private const int AacTargetBitrate = 48_000;
    private const int Mp3TargetBitrate = 32_000;
    /// <summary>
    /// Every sample-to-time and seconds-to-samples conversion here uses this rate, and
    /// ValidateFormat rejects recordings at any other rate.
    /// </summary>
    private const int SampleRate = AudioCaptureService.TargetSampleRate;

    /// <summary>
    /// Guards _mfStarted so that concurrent calls start Media Foundation only once.
    /// </summary>
    private static readonly object MfGate = new();
    private static bool _mfStarted;

    /// <summary>
    /// The token is passed to Task.Run as well, so an already cancelled token yields a cancelled
    /// task without running Prepare.
    /// </summary>
    public Task<PreparedAudio> PrepareAsync(string wavPath, Models.SttTransportMode mode, CancellationToken ct,
        bool localServer = false) =>
        Task.Run(() => Prepare(wavPath, mode, ct, localServer), ct);

    // ------------ öffentliche Prüfschnittstelle ------------

    /// <summary>
    /// Lokaler Server: größere Grenze und unkomprimiertes WAV.
    /// </summary>
    public const long LocalMaxBytes = 64L * 1024 * 1024;

    public PreparedAudio Prepare(string wavPath, Models.SttTransportMode mode,
        CancellationToken ct = default, bool localServer = false)
    {
        // The larger local limit applies only together with Standard mode; a local server in the
        // other mode still gets the compressed path and the smaller limits.
        if (localServer && mode == Models.SttTransportMode.Standard)
            return PrepareWav(wavPath, LocalMaxBytes, StandardMaxDuration, ct);

        var maxBytes = mode == Models.SttTransportMode.Standard ? StandardMaxBytes : MultimodalMaxBytes;
        var maxDuration = mode == Models.SttTransportMode.Standard ? StandardMaxDuration : MultimodalMaxDuration;
        return Prepare(wavPath, mode, maxBytes, maxDuration, ct);
    }

    internal PreparedAudio Prepare(string wavPath, Models.SttTransportMode mode,
        long maxBytes, TimeSpan maxDuration, CancellationToken ct = default)
    {
        // A null encoder means Media Foundation or a suitable format is unavailable, which leads
        // straight to the WAV path.
        var encoder = SelectEncoder(mode);
        if (encoder is not null)
        {
            var chunks = new List<AudioChunk>();
            try
            {
                // Adds 6% to the encoder's byte rate and uses only 95% of maxBytes, so the planned
                // length stays below the byte limit. For AAC at 48,000 bit/s: 6,360 B/s, and
                // 19,922,944 / 6,360 ≈ 3,132 s, so the 1,200 s duration limit decides.
                var bytesPerSecond = encoder.Bitrate / 8.0 * 1.06;
                var seconds = Math.Min(maxDuration.TotalSeconds,
                    maxBytes * 0.95 / bytesPerSecond);
                EncodeChunks(wavPath, encoder, seconds, maxBytes, chunks, ct);
                return new PreparedAudio(wavPath, chunks);
            }
            catch (OperationCanceledException)
            {
                // Cancellation deletes partial chunks but is rethrown; it must be caught before
                // the general handler, or it would fall back to WAV.
                new PreparedAudio(wavPath, chunks).Cleanup();
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including a NotSupportedException from ValidateFormat, is
                // logged and handled by the WAV path, which validates again and then throws.
                Infrastructure.Log.Warn($"Kompression nach {encoder.Format} fehlgeschlagen – Fallback auf WAV.", ex);
                new PreparedAudio(wavPath, chunks).Cleanup();
            }
        }

        return PrepareWav(wavPath, maxBytes, maxDuration, ct);
    }

    // ------------ Encoderwahl ------------

    private static EncoderChoice? SelectEncoder(Models.SttTransportMode mode)
    {
        try
        {
            EnsureMediaFoundation();
            // AAC tries common rates before the recording's own; MP3 prefers the recording's rate.
            // The first rate with any available bitrate wins.
            return mode == Models.SttTransportMode.Standard
                ? Pick(AudioSubtypes.MFAudioFormat_AAC, "m4a", AacTargetBitrate, 44_100, 48_000, 32_000, SampleRate)
                : Pick(AudioSubtypes.MFAudioFormat_MP3, "mp3", Mp3TargetBitrate, SampleRate, 24_000, 32_000, 44_100);
        }
        catch (Exception ex)
        {
            Infrastructure.Log.Warn("Media Foundation steht nicht zur Verfügung.", ex);
            return null;
        }
    }

    /// <summary>
    /// Takes the lowest bitrate at or above the target, else the highest offered. With {32,000,
    /// 64,000, 96,000} and a target of 48,000 it picks 64,000; with {24,000, 32,000} it picks
    /// 32,000.
    /// </summary>
    private static EncoderChoice? Pick(Guid subtype, string format, int targetBitrate, params int[] sampleRates)
    {
        foreach (var sampleRate in sampleRates)
        {
            int[] bitrates;
            // A rate the encoder rejects is skipped instead of aborting the search.
            try { bitrates = MediaFoundationEncoder.GetEncodeBitrates(subtype, sampleRate, 1); }
            catch { continue; }

            if (bitrates.Length == 0) continue;
            var atOrAbove = bitrates.Where(b => b >= targetBitrate).DefaultIfEmpty(0).Min();
            var bitrate = atOrAbove > 0 ? atOrAbove : bitrates.Max();
            return new EncoderChoice(subtype, format, sampleRate, bitrate);
        }

        return null;
    }

    internal static void EnsureMediaFoundation()
    {
        lock (MfGate)
        {
            if (_mfStarted) return;
            MediaFoundationApi.Startup();
            _mfStarted = true;
        }
    }

    // ------------ Encoden + Teilen ------------

    private void EncodeChunks(string wavPath, EncoderChoice encoder, double maxChunkSeconds, long maxBytes,
        List<AudioChunk> created, CancellationToken ct)
    {
        long totalSamples;
        using (var reader = new WaveFileReader(wavPath))
        {
            ValidateFormat(reader);
            totalSamples = reader.SampleCount;
        }

        // Converts the chunk length from seconds to samples; each planned range may still be
        // halved later by EncodeRange.
        var boundaries = PlanBoundaries(wavPath, totalSamples, (long)(maxChunkSeconds * SampleRate));

        var index = 0;
        foreach (var (start, end) in boundaries)
        {
            ct.ThrowIfCancellationRequested();
            // The index is shared by reference, so chunks created by splits keep consecutive file
            // numbers across all ranges.
            EncodeRange(wavPath, encoder, start, end, maxBytes, created, ref index, depth: 0, ct);
        }
    }

    /// <summary>
    /// Kodiert ein Segment. Sollte das kodierte Ergebnis dennoch die
    /// Byte-Grenze reißen (Bitraten-Schwankung), wird das Segment an einer
    /// leisen Stelle nahe der Mitte halbiert.
    /// </summary>
    private void EncodeRange(string wavPath, EncoderChoice encoder, long start, long end,
        long maxBytes, List<AudioChunk> created, ref int index, int depth, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var path = ChunkPath(wavPath, index, encoder.Format);
        WriteOrDiscard(path, () => EncodeSegment(wavPath, encoder, start, end, path));
        var length = new FileInfo(path).Length;

        // Splits only if the segment is longer than 20 seconds and fewer than four halvings deep,
        // so one range yields at most 16 chunks. Otherwise an oversized file is kept as it is.
        if (length > maxBytes && depth < 4 && end - start > SampleRate * 20L)
        {
            File.Delete(path);
            var mid = start + (end - start) / 2;
            // The cut is searched for within five seconds on either side of the midpoint.
            var split = FindQuietPoint(wavPath, mid - SampleRate * 5L, mid + SampleRate * 5L);
            EncodeRange(wavPath, encoder, start, split, maxBytes, created, ref index, depth + 1, ct);
            EncodeRange(wavPath, encoder, split, end, maxBytes, created, ref index, depth + 1, ct);
            return;
        }

        created.Add(new AudioChunk(path, ToTime(start), ToTime(end - start), encoder.Format));
        // The index advances only for kept files, so the first half reuses the name of the deleted
        // oversized file.
        index++;
    }

    /// <summary>
    /// Führt das Schreiben aus und löscht bei einem Fehler die unvollständige
    /// Datei, damit sie nicht unter dem Namen eines Chunks liegen bleibt.
    /// </summary>
    internal static void WriteOrDiscard(string path, Action write)
    {
        // The original exception is rethrown even if deleting the partial file fails; that failure
        // is only logged.
        try { write(); }
        catch
        {
            try { File.Delete(path); }
            catch (Exception ex) { Infrastructure.Log.Warn($"Unvollständiger Chunk {path} konnte nicht gelöscht werden.", ex); }
            throw;
        }
    }

    private static void EncodeSegment(string wavPath, EncoderChoice encoder, long start, long end, string outputPath)
    {
        using var reader = new WaveFileReader(wavPath);
        // Converts a sample offset to a byte offset; BlockAlign is 2 for the validated 16-bit mono
        // format.
        reader.Position = start * reader.BlockAlign;

        // The checked cast throws OverflowException for a range longer than int.MaxValue samples.
        ISampleProvider provider = new OffsetSampleProvider(reader.ToSampleProvider())
        {
            TakeSamples = checked((int)(end - start)),
        };

        if (encoder.SampleRate != SampleRate)
            provider = new WdlResamplingSampleProvider(provider, encoder.SampleRate);

        // Resampled float samples are converted back to 16-bit PCM for the encoder.
        var output = provider.ToWaveProvider16();
        if (encoder.Format == "m4a")
            MediaFoundationEncoder.EncodeToAac(output, outputPath, encoder.Bitrate);
        else
            MediaFoundationEncoder.EncodeToMp3(output, outputPath, encoder.Bitrate);
    }

    // ------------ WAV-Fallback (ohne Konvertierung) ------------

    private PreparedAudio PrepareWav(string wavPath, long maxBytes, TimeSpan maxDuration, CancellationToken ct)
    {
        long totalSamples;
        using (var reader = new WaveFileReader(wavPath))
        {
            ValidateFormat(reader);
            totalSamples = reader.SampleCount;
        }

        // Uses 98% of maxBytes minus 1,024 bytes for the header, at 32,000 bytes per second. With
        // 20 MiB this gives about 642 s; with 64 MiB about 2,055 s, capped to 1,200 s.
        var maxSeconds = Math.Min(maxDuration.TotalSeconds, (maxBytes * 0.98 - 1_024) / 32_000.0);
        var boundaries = PlanBoundaries(wavPath, totalSamples, (long)(maxSeconds * SampleRate));
        // With a single range the source recording itself is the only chunk, so nothing is copied.
        if (boundaries.Count == 1)
            return new PreparedAudio(wavPath, new[] { new AudioChunk(wavPath, TimeSpan.Zero, ToTime(totalSamples), "wav") });

        var created = new List<AudioChunk>();
        try
        {
            // Der Puffer liegt über der Schleife: je eine Sekunde PCM.
            var buffer = new byte[32_000];
            for (var i = 0; i < boundaries.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (start, end) = boundaries[i];
                var path = ChunkPath(wavPath, i, "wav");
                // Each chunk opens its own reader positioned at its start sample.
                using var reader = new WaveFileReader(wavPath);
                reader.Position = start * reader.BlockAlign;
                WriteOrDiscard(path, () =>
                {
                    using var writer = new WaveFileWriter(path, reader.WaveFormat);
                    var remainingBytes = (end - start) * reader.BlockAlign;
                    while (remainingBytes > 0)
                    {
                        var read = reader.Read(buffer, 0, (int)Math.Min(buffer.Length, remainingBytes));
                        // Stops early if the file ends before the planned range does.
                        if (read <= 0)
                            break;
                        writer.Write(buffer, 0, read);
                        remainingBytes -= read;
                    }
                });
                created.Add(new AudioChunk(path, ToTime(start), ToTime(end - start), "wav"));
            }
        }
        catch
        {
            // Chunks written before the failure are passed to Cleanup, then the exception is
            // rethrown.
            new PreparedAudio(wavPath, created).Cleanup();
            throw;
        }

        return new PreparedAudio(wavPath, created);
    }

    // ------------ Pausensuche ------------

    /// <summary>
    /// Plant die Chunk-Grenzen an leisen Stellen. Fehler dürfen hier niemals
    /// propagieren – sonst stirbt ein bereits erfolgreich angehaltener Lauf in
    /// seinem eigenen Erfolgspfad.
    /// </summary>
    internal static List<(long Start, long End)> PlanBoundaries(string wavPath, long totalSamples, long maxSamples)
    {
        var boundaries = new List<(long Start, long End)>();
        // Chunks shorter than five seconds are never planned, whatever the limits give.
        maxSamples = Math.Max(maxSamples, SampleRate * 5L);
        var start = 0L;
        while (totalSamples - start > maxSamples)
        {
            var hardEnd = start + maxSamples;
            // The cut is searched in the last 20 seconds before the hard end, but never in the
            // first half of the chunk. With 600 s chunks the window is 580–600 s; with 30 s chunks
            // it is 15–30 s.
            var from = Math.Max(start + maxSamples / 2, hardEnd - SampleRate * 20L);
            // The returned point lies after from, so start always advances and the loop ends.
            var end = FindQuietPoint(wavPath, from, hardEnd);
            boundaries.Add((start, end));
            start = end;
        }

        // An empty recording still yields one range (0, 0).
        if (totalSamples > start || boundaries.Count == 0)
            boundaries.Add((start, totalSamples));

        return boundaries;
    }

    /// <summary>
    /// Suche nach einer Sprechpause im Fenster [from, to].
    /// </summary>
    internal static long FindQuietPoint(string wavPath, long from, long to)
    {
        try
        {
            using var reader = new WaveFileReader(wavPath);
            // Clamping keeps the window inside the file and keeps to ≥ from.
            from = Math.Clamp(from, 0, reader.SampleCount);
            to = Math.Clamp(to, from, reader.SampleCount);
            var samples = (int)(to - from);
            // Windows under 12,800 samples (sixteen 800-sample windows, twice the search span)
            // return the hard cut.
            if (samples < 12_800)
                return to;

            // Two bytes per sample, relying on the 16-bit mono format that ValidateFormat
            // requires.
            var bytes = new byte[samples * 2];
            reader.Position = from * reader.BlockAlign;
            var read = 0;
            while (read < bytes.Length)
            {
                var bytesRead = reader.Read(bytes, read, bytes.Length - read);
                if (bytesRead <= 0)
                    break;
                read += bytesRead;
            }
            // A short read reduces the analysed length; samples after the last full window are
            // ignored.
            samples = read / 2;
            if (samples < 12_800)
                return to;

            const int window = 800; // 50 ms
            const int windowsPerSearchSpan = 8; // 400 ms sliding window
            var windowCount = samples / window;
            var energies = new double[windowCount];
            for (var w = 0; w < windowCount; w++)
            {
                double sum = 0;
                var offset = w * window * 2;
                for (var s = 0; s < window; s++)
                {
                    var sample = (short)(bytes[offset + s * 2] | (bytes[offset + s * 2 + 1] << 8));
                    // Energy of a window is the sum of squared samples.
                    sum += sample * (double)sample;
                }
                energies[w] = sum;
            }

            var bestStart = windowCount - windowsPerSearchSpan;
            var bestEnergy = double.MaxValue;
            double running = 0;
            for (var w = 0; w < windowCount; w++)
            {
                running += energies[w];
                if (w >= windowsPerSearchSpan) running -= energies[w - windowsPerSearchSpan];
                // The running sum covers the last eight windows; ≤ makes the latest of equally
                // quiet spans win.
                if (w >= windowsPerSearchSpan - 1 && running <= bestEnergy)
                {
                    bestEnergy = running;
                    bestStart = w - windowsPerSearchSpan + 1;
                }
            }

            // Returns the middle of the quietest span: if it starts at window 10, the result is
            // from + 8,000 + 3,200.
            return from + bestStart * window + windowsPerSearchSpan * window / 2;
        }
        catch (Exception ex)
        {
            Infrastructure.Log.Warn("Suche nach Sprechpause fehlgeschlagen – harter Schnitt.", ex);
            // Any failure returns the hard end, so PlanBoundaries never throws because of the
            // search.
            return to;
        }
    }

    private static void ValidateFormat(WaveFileReader reader)
    {
        var format = reader.WaveFormat;
        if (format.Encoding != WaveFormatEncoding.Pcm || format.SampleRate != SampleRate ||
            format.Channels != 1 || format.BitsPerSample != 16)
        {
            throw new NotSupportedException($"Unerwartetes Aufnahmeformat: {format}");
        }
    }

    /// <summary>
    /// For "rec.wav", index 0 and "m4a" this gives "rec.part001.m4a" in the same folder.
    /// </summary>
    private static string ChunkPath(string wavPath, int index, string format) =>
        Path.Combine(Path.GetDirectoryName(wavPath)!,
            $"{Path.GetFileNameWithoutExtension(wavPath)}.part{index + 1:000}.{format}");

    /// <summary>
    /// Offsets and lengths are exact sample counts divided by the recording rate.
    /// </summary>
    private static TimeSpan ToTime(long samples) => TimeSpan.FromSeconds(samples / (double)SampleRate);

    private sealed record EncoderChoice(Guid Subtype, string Format, int SampleRate, int Bitrate);
}
