using NAudio.Wave;

namespace SpeakLord.Services;

/// <summary>
/// The waveform of a recording for the history's player: the file is cut into equal buckets and
/// each gets its loudest sample, scaled so the loudest bucket is 1.
/// </summary>
public static class WaveformPeaks
{
    /// <summary>Reads the WAV file off the UI thread; throws <see cref="OperationCanceledException"/> when cancelled.</summary>
    public static Task<float[]> ComputeAsync(string path, int buckets, CancellationToken cancel) => Task.Run(() =>
    {
        // Shared access as in RecordingPlayer: the session may still hold the file.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = new WaveFileReader(stream);
        var samples = reader.ToSampleProvider();
        var channels = samples.WaveFormat.Channels;
        var frames = reader.SampleCount;
        var peaks = new float[buckets];
        var buffer = new float[channels * 4096];
        long frame = 0;
        int read;
        while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancel.ThrowIfCancellationRequested();
            for (var i = 0; i < read; i++)
            {
                var bucket = (int)Math.Min(buckets - 1, (frame + i / channels) * buckets / Math.Max(1, frames));
                peaks[bucket] = Math.Max(peaks[bucket], Math.Abs(buffer[i]));
            }
            frame += read / channels;
        }
        var loudest = peaks.Max();
        if (loudest > 0)
            for (var i = 0; i < buckets; i++) peaks[i] = Math.Min(1f, peaks[i] / loudest);
        return peaks;
    }, cancel);
}
