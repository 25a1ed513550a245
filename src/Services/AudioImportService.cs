/*
 * Converts an audio or video file into a 16-bit mono WAV at the capture sample rate, decoding
 * through Media Foundation. Probe opens the file only to read its length and estimate when it was
 * recorded. Import checks free disk space, downmixes and resamples the decoded samples, then
 * writes them to a temporary file that is renamed only after a successful run. On any failure the
 * temporary file is deleted and the exception is passed on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SpeakLord.Infrastructure;

namespace SpeakLord.Services;

public sealed record ImportedAudio(string WavPath, TimeSpan Duration, float PeakLevel);

public sealed record AudioFileInfo(string FileName, TimeSpan Duration, long Bytes, DateTime RecordedAt);

public sealed class AudioImportService
{
    /// <summary>
    /// Feeds DialogFilter, which joins these as "*.m4a;*.mp3;…" between a labelled pattern and an
    /// all-files pattern.
    /// </summary>
    public static readonly IReadOnlyList<string> Extensions =
        [".m4a", ".mp3", ".wav", ".aac", ".wma", ".flac", ".mp4", ".m4v", ".mov", ".3gp"];

    public static string DialogFilter =>
        "Audio- und Videodateien|" + string.Join(";", Extensions.Select(e => "*" + e)) + "|Alle Dateien|*.*";

    private const int SampleRate = AudioCaptureService.TargetSampleRate;

    /// <summary>
    /// A missing file throws FileNotFoundException before decoding starts. An unreadable file
    /// surfaces as InvalidDataException from OpenReader.
    /// </summary>
    public AudioFileInfo Probe(string sourcePath)
    {
        var info = new FileInfo(sourcePath);
        if (!info.Exists)
        {
            throw new FileNotFoundException("Die Datei wurde nicht gefunden.", sourcePath);
        }
        using var reader = OpenReader(sourcePath);
        var duration = reader.TotalTime;
        return new AudioFileInfo(info.Name, duration, info.Length, GuessRecordedAt(info.LastWriteTime, duration));
    }

    /// <summary>
    /// Treats the last write time as the end of the recording and truncates the start to the
    /// minute, keeping its Kind. For example, a write at 10:15:40 with a duration of 5:30 gives
    /// 10:10:10, returned as 10:10:00.
    /// </summary>
    internal static DateTime GuessRecordedAt(DateTime lastWriteTime, TimeSpan duration)
    {
        var start = lastWriteTime - duration;
        return new DateTime(start.Year, start.Month, start.Day, start.Hour, start.Minute, 0, start.Kind);
    }

    public ImportedAudio Import(string sourcePath, string targetDirectory,
        Action<double>? progress = null, CancellationToken ct = default)
    {
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("Die Datei wurde nicht gefunden.", sourcePath);
        }
        Directory.CreateDirectory(targetDirectory);

        // One millisecond stamp names both the temporary and the final file, so the two always
        // belong together.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        // Samples are written here first, so a half-written conversion never carries the rec_
        // name.
        var temp = TempPath(targetDirectory, stamp);
        var final = Path.Combine(targetDirectory, $"rec_{stamp}.wav");

        try
        {
            long frames = 0;
            float peak = 0;
            using (var reader = OpenReader(sourcePath))
            {
                // Checked against the decoded duration before any output is written.
                EnsureFreeSpace(targetDirectory, reader.TotalTime);
                ISampleProvider samples = reader.ToSampleProvider();
                // Downmixing comes before resampling, so the resampler only handles one channel.
                if (samples.WaveFormat.Channels > 1)
                {
                    samples = new MonoMixSampleProvider(samples);
                }
                if (samples.WaveFormat.SampleRate != SampleRate)
                {
                    samples = new WdlResamplingSampleProvider(samples, SampleRate);
                }

                using var writer = new WaveFileWriter(temp, new WaveFormat(SampleRate, 16, 1));
                // Each block holds SampleRate floats, which is one second of mono audio. Bytes has
                // two bytes per sample for 16-bit PCM.
                var block = new float[SampleRate];
                var bytes = new byte[block.Length * 2];
                // Math.Max prevents division by zero when the reader reports a length of zero.
                var totalBytes = Math.Max(1L, reader.Length);
                int read;
                while ((read = samples.Read(block, 0, block.Length)) > 0)
                {
                    // Cancellation throws here, and the catch below deletes the temporary file.
                    ct.ThrowIfCancellationRequested();
                    for (var i = 0; i < read; i++)
                    {
                        var v = block[i];
                        var abs = Math.Abs(v);
                        if (abs > peak)
                        {
                            peak = abs;
                        }
                        // The clamp keeps full scale from overflowing short. An input of 1.0 gives
                        // 32768, which is clamped to 32767, while -1.0 gives -32768.
                        var sample = (short)Math.Clamp(v * 32768f, -32768f, 32767f);
                        // Little-endian order: low byte first, then high byte.
                        bytes[i * 2] = (byte)sample;
                        bytes[i * 2 + 1] = (byte)(sample >> 8);
                    }
                    writer.Write(bytes, 0, read * 2);
                    frames += read;
                    // Progress follows the reader's byte position in the source, not the samples
                    // written, so it is clamped to the range 0 to 1.
                    progress?.Invoke(Math.Clamp((double)reader.Position / totalBytes, 0, 1));
                }
            }

            // A file that decodes to no samples is rejected, and its temporary file is removed in
            // the catch.
            if (frames == 0)
            {
                throw new InvalidDataException(
                    $"„{Path.GetFileName(sourcePath)}“ enthält keine Tonspur mit Inhalt.");
            }

            // The move runs after the writer's using block has closed, so the WAV header is
            // already finalized.
            File.Move(temp, final);
            progress?.Invoke(1);
            // Duration comes from the frames actually written, not from reader.TotalTime. For
            // example, 3 × SampleRate frames give 3 s.
            var duration = TimeSpan.FromSeconds(frames / (double)SampleRate);
            Log.Info($"Datei importiert: {duration.TotalSeconds:0} s Audio nach {Path.GetFileName(final)}.");
            // Decoded floats can exceed 1.0, so the reported peak is capped at 1.
            return new ImportedAudio(final, duration, Math.Min(peak, 1));
        }
        catch
        {
            // Covers every exception, including cancellation and the empty-content case, before
            // rethrowing it unchanged.
            TryDelete(temp);
            throw;
        }
    }

    /// <summary>
    /// Every failure except OutOfMemoryException is logged without file content and rethrown as
    /// InvalidDataException, with the original exception kept as the inner exception.
    /// </summary>
    private static MediaFoundationReader OpenReader(string sourcePath)
    {
        try
        {
            AudioProcessingService.EnsureMediaFoundation();
            return new MediaFoundationReader(sourcePath);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.WarnWithoutContent("Audiodatei konnte nicht geöffnet werden.", ex);
            throw new InvalidDataException(
                $"„{Path.GetFileName(sourcePath)}“ lässt sich nicht als Audio lesen. " +
                $"Unterstützt werden {SupportedFormatsText}.", ex);
        }
    }

    public const string SupportedFormatsText = "m4a, mp3, wav, aac, wma, flac und die Tonspur von mp4/mov";

    /// <summary>
    /// For 60 s of audio the requirement is 120 × SampleRate bytes plus 64 MiB.
    /// </summary>
    private static void EnsureFreeSpace(string directory, TimeSpan duration)
    {
        try
        {
            // Worst case 2 Bytes je Sample WAV + 64 MB Reserve
            var required = (long)(duration.TotalSeconds * SampleRate * 2) + 64L * 1024 * 1024;
            var root = Path.GetPathRoot(Path.GetFullPath(directory));
            // With no resolvable drive root the check is skipped.
            if (string.IsNullOrEmpty(root))
            {
                return;
            }
            var available = new DriveInfo(root).AvailableFreeSpace;
            if (available < required)
            {
                // This plain IOException is not caught by the filter below, so a space shortage
                // reaches the caller.
                throw new IOException(
                    $"Für die Umwandlung fehlen rund {(required - available) / 1024.0 / 1024:0} MB freier Speicher im Datenordner.");
            }
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or DriveNotFoundException)
        {
        }
    }

    /// <summary>
    /// Internal so that the temporary naming scheme can be used outside this class.
    /// </summary>
    internal static string TempPath(string directory, string stamp) =>
        Path.Combine(directory, $"import_{stamp}.tmp");

    /// <summary>
    /// Failures are only logged, so the exception being rethrown in Import is not replaced by a
    /// delete error.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) { Log.WarnWithoutContent($"Datei {Path.GetFileName(path)} konnte nicht gelöscht werden.", ex); }
    }

    /// <summary>Mix all channels down to one; the recognizer wants a mono signal.</summary>
    private sealed class MonoMixSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly int _channels;
        /// <summary>
        /// Grows to the largest request and is then reused across reads.
        /// </summary>
        private float[] _buffer = Array.Empty<float>();

        public MonoMixSampleProvider(ISampleProvider source)
        {
            _source = source;
            _channels = source.WaveFormat.Channels;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // Input is interleaved, so count mono frames need count × channels source samples.
            var needed = count * _channels;
            if (_buffer.Length < needed)
            {
                _buffer = new float[needed];
            }
            // Integer division drops a trailing partial frame.
            var framesRead = _source.Read(_buffer, 0, needed) / _channels;
            // Average rather than first-channel: a stereo phone recording can carry its speech almost
            // entirely in one channel, and picking channel 0 then sends the recognizer silence.
            for (var i = 0; i < framesRead; i++)
            {
                var sum = 0f;
                var basePos = i * _channels;
                for (var ch = 0; ch < _channels; ch++)
                {
                    sum += _buffer[basePos + ch];
                }
                // For example, stereo samples 0.6 and 0.0 average to 0.3.
                buffer[offset + i] = sum / _channels;
            }
            return framesRead;
        }
    }
}
