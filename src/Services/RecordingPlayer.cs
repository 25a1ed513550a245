/*
 * Plays a saved WAV recording through the default Windows render device over WASAPI in shared
 * mode. Open validates the file and keeps its reader under _gate. Play builds the output chain on
 * first use and reuses it afterwards; the chain downmixes to mono, resamples to the device mix
 * rate and copies the signal onto the device's channels as 32-bit float. Pause and Seek work on
 * the same reader, and Close or Dispose release everything. When playback stops by itself,
 * OnPlaybackStopped drops the output and raises Ended, after Failed if there was an error. Until
 * Open has succeeded, Play and Seek do nothing.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SpeakLord.Infrastructure;

namespace SpeakLord.Services;

/// <summary>
/// Gespeicherte Mitschnitt-Audiospuren im Prüffenster abspielen.
/// Die App braucht dafür keine Laufzeitpakete – Windows bringt WASAPI mit.
/// </summary>
public sealed class RecordingPlayer : IDisposable
{
    /// <summary>
    /// Lock for _stream, _reader, _output and the Path/Duration pair. Position, Open, Play, Pause,
    /// Seek and Close take it.
    /// </summary>
    private readonly object _gate = new();
    private FileStream? _stream;
    private WaveFileReader? _reader;
    private WasapiOut? _output;
    /// <summary>
    /// Set only while DisposeOutput runs, so OnPlaybackStopped ignores stops that the player caused
    /// itself.
    /// </summary>
    private bool _stopping;

    public string? Path { get; private set; }
    public TimeSpan Duration { get; private set; }
    /// <summary>
    /// False when no output exists, because a null state never equals Playing.
    /// </summary>
    public bool IsPlaying => _output?.PlaybackState == PlaybackState.Playing;
    public event Action? Ended;
    public event Action<string>? Failed;

    public TimeSpan Position
    {
        // Reads zero when no recording is open.
        get { lock (_gate) return _reader?.CurrentTime ?? TimeSpan.Zero; }
    }

    public bool Open(string path, out string? problem)
    {
        // Closing first means a failed Open leaves the player empty rather than still on the
        // previous recording.
        Close();
        problem = null;
        FileStream? stream = null;
        WaveFileReader? reader = null;
        try
        {
            // Shared read access: the owning session may still hold the writer handle.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            reader = new WaveFileReader(stream);
            // A file with a valid header but no audio is rejected here. Both objects are disposed
            // locally because they are not yet stored in fields.
            if (reader.TotalTime <= TimeSpan.Zero)
            {
                reader.Dispose();
                stream.Dispose();
                problem = "Die Aufnahme ist leer oder beschädigt.";
                return false;
            }
            lock (_gate)
            {
                _stream = stream;
                _reader = reader;
                Path = path;
                Duration = reader.TotalTime;
            }
            return true;
        }
        catch (Exception ex)
        {
            // Either object may still be null, depending on whether the stream or the reader
            // constructor threw.
            reader?.Dispose();
            stream?.Dispose();
            Log.Warn("Aufnahme konnte nicht zum Abspielen geöffnet werden: " + path, ex);
            problem = "Die Aufnahme lässt sich nicht abspielen.";
            return false;
        }
    }

    public void Play()
    {
        lock (_gate)
        {
            if (_reader is null) return;
            // After playback has run to the end, Play starts again from the beginning. Otherwise
            // it resumes at the paused or sought position.
            if (_reader.Position >= _reader.Length) _reader.Position = 0;
            try
            {
                // After DisposeOutput has cleared the output (natural end, error or Close), the
                // next Play builds a new one against whatever the default device is at that point.
                if (_output is null)
                {
                    using var enumerator = new MMDeviceEnumerator();
                    var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    var format = device.AudioClient.MixFormat;
                    // Shared mode with event-driven sync and 100 ms latency, so the provider chain
                    // has to match the MixFormat rate and channel count read above.
                    var output = new WasapiOut(device, AudioClientShareMode.Shared, true, 100);
                    output.Init(BuildProvider(_reader, format.SampleRate, format.Channels));
                    output.PlaybackStopped += OnPlaybackStopped;
                    _output = output;
                }
                _output.Play();
            }
            catch (Exception ex)
            {
                Log.Warn("Wiedergabe der Aufnahme fehlgeschlagen.", ex);
                // Clearing the output lets the next Play retry from scratch. IsNoDevice decides
                // which of the two messages the user sees.
                DisposeOutput();
                Failed?.Invoke(IsNoDevice(ex) ? "Wiedergabe nicht möglich: Es wurde kein Wiedergabegerät gefunden."
                    : "Wiedergabe nicht möglich: Das Wiedergabegerät hat die Aufnahme nicht angenommen.");
            }
        }
    }

    public void Pause()
    {
        // Keeps the output and the reader position, so Play continues from here.
        lock (_gate) _output?.Pause();
    }

    public void Seek(TimeSpan position)
    {
        lock (_gate)
        {
            if (_reader is null) return;
            var format = _reader.WaveFormat;
            // The time is clamped to 0..TotalTime and converted to a whole frame, then to bytes.
            // For example, 2.5 s at 16000 Hz mono 16-bit gives frame 40000 and byte position
            // 80000, which stays aligned to a frame.
            var frame = (long)(Math.Clamp(position.TotalSeconds, 0,
                _reader.TotalTime.TotalSeconds) * format.SampleRate);
            _reader.Position = Math.Min(_reader.Length, frame * format.BlockAlign);
        }
    }

    public void Close()
    {
        lock (_gate)
        {
            // The output pulls samples from _reader, so it is stopped before the reader and the
            // stream are released.
            DisposeOutput();
            _reader?.Dispose();
            _stream?.Dispose();
            _reader = null;
            _stream = null;
            Path = null;
            Duration = TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Stereo is mixed down to mono, mono passes through, and more than two channels are refused.
    /// Example: a 48 kHz stereo file on a 44.1 kHz six-channel device becomes 48 kHz mono, then
    /// 44.1 kHz, then six channels with only the front pair voiced.
    /// </summary>
    internal static IWaveProvider BuildProvider(WaveStream source, int sampleRate, int channels)
    {
        ISampleProvider sample = source.ToSampleProvider();
        if (sample.WaveFormat.Channels == 2) sample = new StereoToMonoSampleProvider(sample);
        else if (sample.WaveFormat.Channels > 2)
            throw new NotSupportedException("Mehrkanal-Aufnahmen werden nicht abgespielt.");
        if (sample.WaveFormat.SampleRate != sampleRate)
            sample = new WdlResamplingSampleProvider(sample, sampleRate);
        return new FloatToWaveProvider(new FanOut(sample, Math.Max(1, channels)));
    }

    /// <summary>Keine Wiedergabegeräte (z.B. ohne Soundkarte) – nicht der ungültigen Format-Kombination.</summary>
    private static bool IsNoDevice(Exception ex)
    {
        return ex.HResult is -2147024894 // 0x80070002 kein Gerät
            or -2147023728               // 0x80070490 Element nicht gefunden
            or -2004287484;              // 0x88890004 Gerät entfernt/nicht verfügbar
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        if (_stopping) return;
        // A natural end or a device error disposes the output, so the next Play rebuilds it and
        // rewinds from the end.
        lock (_gate) DisposeOutput();
        if (e.Exception is not null)
        {
            Log.Warn("Wiedergabe abgebrochen.", e.Exception);
            Failed?.Invoke("Die Wiedergabe wurde unterbrochen.");
        }
        Ended?.Invoke();
    }

    private void DisposeOutput()
    {
        // Returns when there is no output, which makes the method safe to call again.
        if (_output is null) return;
        _stopping = true;
        try
        {
            // Unsubscribing before Stop keeps the stop from re-entering OnPlaybackStopped. The
            // finally block clears the field and the flag even if Stop or Dispose throws.
            _output.PlaybackStopped -= OnPlaybackStopped;
            _output.Stop();
            _output.Dispose();
        }
        catch (Exception ex) { Log.Warn("Wiedergabe ließ sich nicht sauber beenden.", ex); }
        finally { _output = null; _stopping = false; }
    }

    /// <summary>
    /// Only closes the recording. Nothing marks the instance as disposed, so Open still works
    /// afterwards.
    /// </summary>
    public void Dispose() => Close();

    /// <summary>Gleicher Inhalt auf Front-Links + Front-Rechts statt stiller Kanäle.</summary>
    private sealed class FanOut : ISampleProvider
    {
        private readonly ISampleProvider _mono;
        private readonly int _channels;
        private readonly int _voiced;
        private float[] _buffer = Array.Empty<float>();

        public FanOut(ISampleProvider mono, int channels)
        {
            _mono = mono;
            _channels = channels;
            // A mono device gets one voiced channel. A device with two or more channels gets the
            // same signal on the first two.
            _voiced = Math.Min(channels, 2);
            int rate = mono.WaveFormat.SampleRate;
            // Layouts with more than two channels use an extensible format, which carries the
            // channel count.
            WaveFormat = channels <= 2
                ? WaveFormat.CreateIeeeFloatWaveFormat(rate, channels)
                : new WaveFormatExtensible(rate, 32, channels);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // Example: count 1200 on six channels reads 200 mono samples and writes 1200 floats,
            // with channels 2 to 5 set to zero. A short read near the end of the file returns
            // proportionally fewer; zero ends playback.
            int frames = count / _channels;
            // The scratch buffer only grows and is reused across calls.
            if (_buffer.Length < frames) _buffer = new float[frames];
            int read = _mono.Read(_buffer, 0, frames);
            for (int frame = 0; frame < read; frame++)
            {
                int at = offset + frame * _channels;
                for (int ch = 0; ch < _channels; ch++)
                    buffer[at + ch] = ch < _voiced ? _buffer[frame] : 0f;
            }
            return read * _channels;
        }
    }

    /// <summary>Float-PCM als rohe Wellenform für den WASAPI-Ausgang.</summary>
    private sealed class FloatToWaveProvider : IWaveProvider
    {
        private readonly ISampleProvider _source;
        private float[] _buffer = Array.Empty<float>();

        public FloatToWaveProvider(ISampleProvider source) => _source = source;

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(byte[] buffer, int offset, int count)
        {
            // Each float is four bytes, so 4800 requested bytes read 1200 samples. BlockCopy
            // passes their raw bytes to WASAPI unchanged.
            int samples = count / 4;
            if (_buffer.Length < samples) _buffer = new float[samples];
            int read = _source.Read(_buffer, 0, samples);
            Buffer.BlockCopy(_buffer, 0, buffer, offset, read * 4);
            return read * 4;
        }
    }
}
