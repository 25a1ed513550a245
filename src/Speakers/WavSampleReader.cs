using NAudio.Wave;

namespace SpeakLord.Speakers;

/// <summary>
/// Liest Abschnitte aus einer 16-kHz-Mono-WAV (unser Aufnahmeformat) als float-Samples.
/// </summary>
public sealed class WavSampleReader : IDisposable
{
    private readonly WaveFileReader _reader;
    private byte[] _buffer = new byte[1 << 16];

    public WavSampleReader(string path)
    {
        _reader = new WaveFileReader(path);
        var format = _reader.WaveFormat;
        // Read decodes two little-endian bytes per sample and Duration divides by 16000, so any
        // other format would give wrong values.
        if (format.Encoding != WaveFormatEncoding.Pcm || format.SampleRate != LogMelFrontend.SampleRate || format.Channels != 1 || format.BitsPerSample != 16)
        {
            // Dispose never runs when the constructor throws, so the file handle is released here.
            _reader.Dispose();
            throw new NotSupportedException($"Erwartet wird 16 kHz Mono 16 Bit, die Datei hat: {format}");
        }
        SampleCount = _reader.SampleCount;
    }

    public long SampleCount { get; }

    public TimeSpan Duration => TimeSpan.FromSeconds(SampleCount / (double)LogMelFrontend.SampleRate);

    /// <summary>Liest <paramref name="count"/> Samples ab Sample-Index <paramref name="start"/>;
    /// außerhalb der Datei bleiben die Plätze 0 (Stille, z. B. für Analyse-Fenster am Rand).</summary>
    public float[] Read(long start, int count)
    {
        var result = new float[count];
        Read(start, result);
        return result;
    }

    /// <summary>Wie <see cref="Read(long, int)"/>, schreibt aber in einen vorhandenen Puffer.</summary>
    public void Read(long start, Span<float> destination)
    {
        destination.Clear();
        var fileStart = Math.Max(start, 0);
        var fileEnd = Math.Min(start + destination.Length, SampleCount);
        if (fileEnd <= fileStart) return;

        var byteCount = (int)(fileEnd - fileStart) * 2;
        if (_buffer.Length < byteCount) _buffer = new byte[byteCount];
        // Positions are in bytes, which is the sample index times 2.
        _reader.Position = fileStart * 2;
        var total = 0;
        while (total < byteCount)
        {
            var n = _reader.Read(_buffer, total, byteCount - total);
            // If the stream ends early, the remaining slots stay zero.
            if (n <= 0) break;
            total += n;
        }

        // This is the number of slots before the file start. Example: start -100 leaves the first
        // 100 slots silent.
        var offset = (int)(fileStart - start);
        for (var i = 0; i < total / 2; i++)
            destination[offset + i] = (short)(_buffer[i * 2] | _buffer[i * 2 + 1] << 8) / 32768f;
    }

    public void Dispose() => _reader.Dispose();
}
