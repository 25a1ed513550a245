using NAudio.CoreAudioApi;
using NAudio.Dmo;
using NAudio.Wave;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace SpeakLord.Services;

/// <summary>
/// Recording service. Captures from the microphone, from system audio (WASAPI loopback) or from a
/// mix of both and writes a 16 kHz mono WAV file for whisper.cpp.
///
/// All capture sources are converted to float mono and resampled independently. Where they exist
/// at the same time (mix), their samples are summed in a small bounded mixer. Resampling and the
/// WAV write run on the audio capture thread (the WASAPI event thread), never on the UI thread.
/// </summary>
public sealed class AudioCaptureService : IDisposable
{
    public const int TargetSampleRate = 16000;

    /// <summary>
    /// Optional replacements for the capture devices (argument: whether a loopback source is wanted)
    /// and for the stream the WAV file is written to.
    /// </summary>
    internal Func<bool, IWaveIn>? CaptureFactory { get; set; }
    internal Func<string, Stream>? WriterStreamFactory { get; set; }

    private readonly object _gate = new();
    private CaptureSession? _session;

    /// <summary>Peak levels and source layout of the most recently finished capture, 0..1.</summary>
    public CaptureLevels LastLevels => _lastLevels; // atomic read-only copy
    private volatile CaptureLevels _lastLevels = new(false, false, 0, 0);

    /// <summary>RMS level (0..1) of the recorded signal, about every 10 ms, for the UI meter.</summary>
    public event Action<float>? LevelChanged;

    /// <summary>
    /// A running capture ended unexpectedly (device unplugged, default endpoint removed, file
    /// write failed). Raised at most once per session, from a capture thread — never from the
    /// UI thread. The coordinator decides what to do and calls <see cref="Stop"/>.
    /// </summary>
    public event Action<Exception>? CaptureFailed;

    public bool IsRecording
    {
        get { lock (_gate) return _session is not null; }
    }

    public TimeSpan Elapsed
    {
        get { lock (_gate) return _session?.Elapsed ?? TimeSpan.Zero; }
    }

    // ---------- device enumeration (capability discovery) ----------

    public static List<AudioDeviceInfo> GetInputDevices() => EnumerateDevices(DataFlow.Capture);
    public static List<AudioDeviceInfo> GetOutputDevices() => EnumerateDevices(DataFlow.Render);

    private static List<AudioDeviceInfo> EnumerateDevices(DataFlow flow)
    {
        // The entry with a null id stands for the Windows default and is present even when
        // enumeration fails.
        var list = new List<AudioDeviceInfo> { new(null, "Windows-Standard") };
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            {
                // Each endpoint is disposed right after its id and name are copied.
                using (device)
                    list.Add(new AudioDeviceInfo(device.ID, device.FriendlyName));
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Audiogeräte ({flow}) konnten nicht aufgelistet werden.", ex);
        }
        return list;
    }

    // ---------- capture ----------

    public static string DescribeSource(AudioSettings audio) => audio.Source switch
    {
        AudioSourceKind.Microphone => "Mikrofon (" + DeviceName(DataFlow.Capture, audio.MicrophoneDeviceId) + ")",
        AudioSourceKind.System => "System-Audio (" + DeviceName(DataFlow.Render, audio.OutputDeviceId) + ")",
        _ => $"Kombi: Mikrofon ({DeviceName(DataFlow.Capture, audio.MicrophoneDeviceId)}) + " +
             $"System-Audio ({DeviceName(DataFlow.Render, audio.OutputDeviceId)})"
    };

    public static string ShortLabel(AudioSourceKind kind) => kind switch
    {
        AudioSourceKind.Microphone => "Mic",
        AudioSourceKind.System => "System",
        _ => "Kombi"
    };

    internal static string DeviceName(DataFlow flow, string? id)
    {
        if (id is null) return "Standard";
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDevice(id);
            // An unknown, inactive or unreachable id shows as "Standard", matching the fallback
            // ResolveDevice uses when recording.
            return device.State == DeviceState.Active ? device.FriendlyName : "Standard";
        }
        catch
        {
            return "Standard";
        }
    }

    /// <summary>
    /// Starts a new recording. If <paramref name="filePath"/> is given, 16 kHz mono 16-bit PCM WAV
    /// is written there; otherwise only the levels are measured and nothing is saved.
    /// </summary>
    public void Start(AudioSettings audio, string? filePath)
    {
        lock (_gate)
        {
            if (_session is not null)
                throw new InvalidOperationException("Es läuft bereits eine Aufnahme.");

            var session = new CaptureSession(filePath,
                level => LevelChanged?.Invoke(level),
                failure => CaptureFailed?.Invoke(failure),
                CaptureFactory, WriterStreamFactory);
            // A session that fails to start is aborted, which releases devices opened so far and
            // deletes the file; _session is assigned only after success, so IsRecording stays
            // false.
            try
            {
                session.Start(audio);
            }
            catch
            {
                session.Abort();
                throw;
            }
            _session = session;
        }
    }

    /// <summary>Stops the recording, flushes and closes the WAV file completely. Safe on the UI thread.</summary>
    public RecordingResult? Stop()
    {
        CaptureSession? session;
        lock (_gate)
        {
            session = _session;
            _session = null;
        }
        if (session is null) return null;
        try
        {
            return session.Finish();
        }
        finally
        {
            // Runs even when Finish throws on a write failure, so the "no audio captured" check
            // still sees this session's levels.
            _lastLevels = session.Levels;
        }
    }

    /// <summary>Aborts a running recording and discards the file.</summary>
    public void Cancel()
    {
        CaptureSession? session;
        lock (_gate)
        {
            session = _session;
            _session = null;
        }
        // Abort runs outside _gate for the same reason as in Stop: it waits for capture threads to
        // stop.
        session?.Abort();
    }

    /// <summary>
    /// Changes the source of a running recording. Missing sources are created and started before they
    /// become visible to the mixer; sources no longer wanted stay open but are muted. Without an active
    /// session the call is a no-op and returns false, so callers can invoke it before every recording start.
    /// </summary>
    public bool SwitchSource(AudioSettings audio)
    {
        lock (_gate)
        {
            // Runs under _gate, so a concurrent Stop or Cancel cannot detach the session while
            // sources are being added.
            if (_session is null)
                return false;

            _session.SwitchSource(audio);
            return true;
        }
    }

    /// <summary>
    /// Temporarily discards the loopback branch while a preview or final system-audio cue is
    /// played. The cue therefore cannot mix into either a preview segment or the long-running
    /// dictation WAV without also suppressing the user's speech.
    /// </summary>
    public void SuppressLoopback(TimeSpan duration)
    {
        // Without a running session the call does nothing; the suppression window belongs to the
        // current session only.
        lock (_gate)
            _session?.SuppressLoopback(duration);
    }

    public void Dispose()
    {
        // Dispose must not throw, so a failing final write is only logged.
        try { Stop(); }
        catch (Exception ex) { Log.Warn("Laufende Aufnahme konnte beim Beenden nicht sauber abgeschlossen werden.", ex); }
    }

    // ------------------------------------------------------------------

    private sealed class CaptureSession
    {
        private const int MaxLagSamples = 4000; // 250 ms; ample room for loopback/mic timing jitter.
        private const int LevelBlockSamples = 160; // ~10 ms at 16 kHz.

        private readonly string? _filePath;
        private readonly Action<float> _onLevel;
        private readonly Action<Exception> _onFailure;
        private readonly Func<bool, IWaveIn>? _captureFactory;
        private readonly Func<string, Stream>? _writerStreamFactory;
        private WaveFileWriter? _writer;
        private WasapiOut? _silencePlayer;
        private long _samplesWritten;
        private long _samplesSinceFlush;
        private float _peak;
        private double _levelSumSquares;
        private int _levelCount;
        private long _suppressLoopbackUntil;
        // Live mute: toggled from the indicator buttons without rebuilding the session, so the WAV
        // keeps consistent timing. A muted channel is still captured (its device must stay open) and
        // simply contributes silence instead of its samples.
        private volatile bool _microphoneMuted;
        private volatile bool _loopbackMuted;

        // Written on audio capture threads (WASAPI event threads), drained on the coordinator/UI thread.
        // _mixGate guards _channels (add/remove while running), both queues during a mix iteration,
        // _closed and every write to _writer — the WAV file is written from here only.
        private readonly object _mixGate = new();
        private readonly List<SourceChannel> _channels = [];
        // Reused mix/PCM buffers; they grow monotonically to the largest WASAPI packet seen so far.
        private float[] _mixBuffer = new float[4096];
        private byte[] _pcmBuffer = new byte[8192];
        private readonly Stopwatch _clock = new();
        private bool _closed;
        private bool _failureReported;

        public CaptureSession(string? filePath, Action<float> onLevel, Action<Exception> onFailure,
            Func<bool, IWaveIn>? captureFactory = null, Func<string, Stream>? writerStreamFactory = null)
        {
            _filePath = filePath;
            _onLevel = onLevel;
            _onFailure = onFailure;
            _captureFactory = captureFactory;
            _writerStreamFactory = writerStreamFactory;
        }

        public TimeSpan Elapsed => _clock.Elapsed;

        /// <summary>Peak and source layout after Finish — what the "no audio captured" check looks at.</summary>
        public CaptureLevels Levels { get; private set; }

        public void Start(AudioSettings audio)
        {
            if (audio.Source is AudioSourceKind.Microphone or AudioSourceKind.Combined)
                _channels.Add(CreateMicrophone(audio.MicrophoneDeviceId));
            if (audio.Source is AudioSourceKind.System or AudioSourceKind.Combined)
                _channels.Add(CreateLoopback(audio.OutputDeviceId));

            if (_filePath is not null)
            {
                // The writer exists before any channel starts, because capture callbacks may call
                // Write as soon as StartRecording returns.
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                var format = new WaveFormat(TargetSampleRate, 16, 1);
                _writer = _writerStreamFactory is null
                    ? new WaveFileWriter(_filePath, format)
                    : new WaveFileWriter(_writerStreamFactory(_filePath), format);
            }

            _clock.Start();
            // Mix + write happens on the capture thread of the first source that delivers samples.
            foreach (var channel in _channels)
                channel.Start();
        }

        private SourceChannel CreateMicrophone(string? deviceId)
        {
            if (_captureFactory is not null)
                return new SourceChannel(this, _captureFactory(false), isLoopback: false, name: "Mikrofon");

            using var enumerator = new MMDeviceEnumerator();
            var device = ResolveDevice(enumerator, DataFlow.Capture, deviceId)
                ?? throw new InvalidOperationException(
                    "Kein Mikrofon gefunden. Bitte ein Eingabegerät anschließen oder in den Einstellungen wählen.");
            return new SourceChannel(this, new WasapiCapture(device, true, 30),
                isLoopback: false, name: "Mikrofon");
        }

        private SourceChannel CreateLoopback(string? deviceId)
        {
            if (_captureFactory is not null)
                return new SourceChannel(this, _captureFactory(true), isLoopback: true, name: "System-Audio");

            using var enumerator = new MMDeviceEnumerator();
            var device = ResolveDevice(enumerator, DataFlow.Render, deviceId)
                ?? throw new InvalidOperationException("Kein Wiedergabegerät für die System-Audio-Aufnahme gefunden.");
            // A silent output stream on the same device keeps the loopback capture delivering data
            // while nothing else is playing.
            StartSilenceStream(device);
            return new SourceChannel(this, new WasapiLoopbackCapture(device), isLoopback: true, name: "System-Audio");
        }

        /// <summary>
        /// Adds missing microphone/loopback branches in place and updates the mute flags. The writer,
        /// elapsed clock, buffered PCM and already-created lag queues remain intact.
        /// </summary>
        public void SwitchSource(AudioSettings audio)
        {
            bool wantsMicrophone = audio.Source is AudioSourceKind.Microphone or AudioSourceKind.Combined;
            bool wantsLoopback = audio.Source is AudioSourceKind.System or AudioSourceKind.Combined;
            var additions = new List<SourceChannel>();
            // True when a silence stream already ran before this call. On failure only a stream
            // started by this call's CreateLoopback is stopped; an existing one keeps driving the
            // running loopback.
            bool hadSilenceStream = _silencePlayer is not null;

            try
            {
                if (wantsMicrophone && !_channels.Any(c => !c.IsLoopback))
                    additions.Add(CreateMicrophone(audio.MicrophoneDeviceId));
                if (wantsLoopback && !_channels.Any(c => c.IsLoopback))
                    additions.Add(CreateLoopback(audio.OutputDeviceId));

                foreach (var channel in additions)
                    channel.Start();
            }
            catch
            {
                Discard(additions);
                if (!hadSilenceStream)
                    StopSilenceStream();
                throw;
            }

            // New channels are started before they join _channels under _mixGate; until then
            // OnSamples ignores them, so the mixer never sees a half-started source. Once a second
            // channel joins, OnSamples switches from direct writes to queued mixing.
            bool discardAdditions;
            lock (_mixGate)
            {
                // If Finish/Abort closed the session while the devices were starting, the
                // additions are torn down here instead of joining a session whose writer is gone.
                // The mute flags are left unchanged in that case.
                discardAdditions = _closed;
                if (!discardAdditions)
                {
                    _channels.AddRange(additions);
                    _microphoneMuted = !wantsMicrophone;
                    _loopbackMuted = !wantsLoopback;
                }
            }
            if (discardAdditions)
                Discard(additions);
        }

        /// <summary>
        /// All channels are asked to stop first, so their waits overlap instead of adding up per
        /// channel.
        /// </summary>
        private static void Discard(List<SourceChannel> channels)
        {
            foreach (var channel in channels)
                channel.RequestStop();
            foreach (var channel in channels)
            {
                channel.WaitStopped(TimeSpan.FromSeconds(2));
                channel.Dispose();
            }
        }

        /// <summary>
        /// Whether a toggle button muted this branch. A live switch does not recreate the
        /// session — the flags are flipped in the running session instead, so the timeline of queued
        /// and already written audio stays untouched.
        /// </summary>
        internal bool IsMuted(bool isLoopback) => isLoopback ? _loopbackMuted : _microphoneMuted;

        /// <summary>Resolves the device for a flow: the configured device if it is active, otherwise the
        /// Windows default for that flow, otherwise <c>null</c>.</summary>
        private static MMDevice? ResolveDevice(MMDeviceEnumerator enumerator, DataFlow flow, string? id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                try
                {
                    var device = enumerator.GetDevice(id);
                    if (device.State == DeviceState.Active)
                        return device;
                    // An inactive configured device falls through to the Windows default instead
                    // of failing the recording.
                    Log.Warn($"Gewähltes Audiogerät ist nicht aktiv ({device.State}) – verwende Windows-Standard.", null);
                }
                catch (Exception ex)
                {
                    Log.Warn("Gewähltes Audiogerät nicht gefunden – verwende Windows-Standard.", ex);
                }
            }
            try { return enumerator.HasDefaultAudioEndpoint(flow, Role.Console) ? enumerator.GetDefaultAudioEndpoint(flow, Role.Console) : null; }
            catch { return null; }
        }

       /// <summary>Starts a silent long-running render stream used only to drive the
       /// loopback capture clock; it carries no real content.</summary>
       private void StartSilenceStream(MMDevice device)
       {
           try
            {
                var silence = new SilenceProvider(device.AudioClient.MixFormat);
                // Shared mode with 200 ms latency in the device's own mix format, so no format
                // conversion is needed.
                _silencePlayer = new WasapiOut(device, AudioClientShareMode.Shared, true, 200);
                _silencePlayer.Init(silence);
                _silencePlayer.Play();
            }
            catch (Exception ex)
            {
                // Failure is only logged; the loopback capture is still created and then delivers
                // data only while something else plays.
                Log.Warn("Stiller Hintergrund-Stream für Loopback konnte nicht gestartet werden.", ex);
                _silencePlayer?.Dispose();
                _silencePlayer = null;
            }
        }

        /// <summary>
        /// Starts discarding the loopback branch for the given duration. Calls do not overlap in
        /// SpeakLord, but an atomic timestamp makes the boundary explicit on the capture threads.
        /// </summary>
        public void SuppressLoopback(TimeSpan duration)
        {
            // The timestamp is a long read on capture threads; Interlocked keeps it from tearing.
            // Example: 1.5 s → now + 1.5 × Frequency ticks.
            Interlocked.Exchange(
                ref _suppressLoopbackUntil,
                Stopwatch.GetTimestamp()
                    + (long)(duration.TotalSeconds * Stopwatch.Frequency));
        }

        internal bool IsLoopbackSuppressed =>
            Stopwatch.GetTimestamp() < Interlocked.Read(ref _suppressLoopbackUntil);

        internal void OnSamples(SourceChannel source, float[] samples, int count)
        {
            if (count <= 0) return;
            lock (_mixGate)
            {
                // Drops samples from channels that were started but not yet added to _channels,
                // and from any callback arriving after Finish/Abort has closed the session.
                if (_closed || !_channels.Contains(source))
                    return;

                source.TrackPeak(samples, count);
                // With a single source there is nothing to align, so samples bypass the queues and
                // are written directly.
                if (_channels.Count == 1)
                {
                    Write(samples, count);
                    return;
                }

                // Mix mode: both sources run, their callbacks arrive on different threads. Buffer per
                // source and mix only the paired part, so loopback/microphone clock jitter never
                // collapses the mix to the endpoint that happened to skip a beat.
                source.Queue.Enqueue(samples, count);
                MixQueues(flushAll: false);
            }
        }

        private void MixQueues(bool flushAll)
        {
            // Only reached with exactly two channels: a session holds at most one microphone and
            // one loopback channel, so more than one means both.
            var a = _channels[0].Queue;
            var b = _channels[1].Queue;
            int paired = Math.Min(a.Count, b.Count);
            if (paired > 0)
            {
                EnsureMixBuffer(paired);
                // The second queue is added onto the first, a plain sum of both sources; clamping
                // happens in Write.
                a.Dequeue(_mixBuffer, paired);
                b.DequeueAdd(_mixBuffer, paired);
                Write(_mixBuffer, paired);
            }

            // Bounded lag: an endpoint that clearly leads is drained alone until it is at most
            // MaxLagSamples ahead; on the final flush everything left is written.
            var lead = a.Count > 0 ? a : b;
            // Pairing leaves at most one queue non-empty, so this picks the leading source.
            // Example: a=4500, b=0 writes 500 samples of a alone and keeps 4000 (250 ms) to pair
            // with b later; a=500, b=300 mixes 300 and keeps a's 200.
            int unpaired = flushAll ? lead.Count : lead.Count - MaxLagSamples;
            if (unpaired > 0)
            {
                EnsureMixBuffer(unpaired);
                lead.Dequeue(_mixBuffer, unpaired);
                Write(_mixBuffer, unpaired);
            }
        }

        private void EnsureMixBuffer(int count)
        {
            if (_mixBuffer.Length < count)
                _mixBuffer = new float[Math.Max(count, _mixBuffer.Length * 2)];
        }

        private void Write(float[] samples, int count)
        {
            if (_pcmBuffer.Length < count * 2)
                _pcmBuffer = new byte[count * 2];

            for (int i = 0; i < count; i++)
            {
                float s = samples[i];
                // Summed mic and loopback samples can exceed ±1; clamping keeps the short cast
                // below from overflowing and the level meter within 0..1.
                if (s > 1f) s = 1f;
                if (s < -1f) s = -1f;

                float magnitude = Math.Abs(s);
                if (magnitude > _peak) _peak = magnitude;
                _levelSumSquares += s * s;
                // One RMS value per 160 samples (10 ms). The callback runs on the capture thread
                // while _mixGate is held.
                if (++_levelCount >= LevelBlockSamples)
                {
                    _onLevel((float)Math.Sqrt(_levelSumSquares / _levelCount));
                    _levelSumSquares = 0;
                    _levelCount = 0;
                }

                // Little-endian 16-bit PCM, low byte first. Example: 0.5 → 16383 (0x3FFF) → bytes
                // 0xFF, 0x3F.
                short v = (short)(s * 32767f);
                _pcmBuffer[i * 2] = (byte)v;
                _pcmBuffer[i * 2 + 1] = (byte)(v >> 8);
            }

            // Peak and levels are computed even without a writer, so level-only sessions (no file
            // path) still drive the meter.
            if (_writer is null) return;
            try
            {
                _writer.Write(_pcmBuffer, 0, count * 2);
                _samplesWritten += count;
                _samplesSinceFlush += count;
                // Flush every five seconds so a hard crash keeps the audio recorded so far.
                if (_samplesSinceFlush >= TargetSampleRate * 5)
                {
                    _writer.Flush();
                    _samplesSinceFlush = 0;
                }
            }
            catch (Exception ex)
            {
                throw WriteFailure("Die Aufnahme konnte nicht weiter gespeichert werden", ex);
            }
        }

        /// <summary>
        /// Escalates a file-write failure to <see cref="CaptureFailedException"/>. A full disk or
        /// a file that reached its ~4 GB WAV limit stops dictation immediately — continuing to
        /// capture would only grow the loss.
        /// </summary>
        private static CaptureFailedException WriteFailure(string what, Exception ex)
        {
            // The two HResults are treated as a full disk; an ArgumentException as the WAV size
            // limit. 4 GB / 32,000 bytes per second (16 kHz, 16-bit mono) ≈ 134,000 s ≈ 37 hours.
            string cause = ex is IOException io && (io.HResult == unchecked((int)0x80070070) || io.HResult == unchecked((int)0x80070027))
                ? "Auf dem Datenträger ist kein Platz mehr."
                : ex is ArgumentException
                    ? "Die Datei hat ihre Höchstgröße von 4 GB erreicht (rund 37 Stunden)."
                    : "Im Datenordner lässt sich nicht mehr schreiben.";
            return new CaptureFailedException(CaptureFailure.WriteFailed, what + ": " + cause, ex);
        }

        /// <summary>
        /// A capture thread reports an unexpected stop exactly once; the coordinator stops the
        /// session from the UI thread. Reports after <see cref="Finish"/>/<see cref="Abort"/> are
        /// expected (normal stop, cancellation) and ignored.
        /// </summary>
        internal void ReportFailure(CaptureFailedException failure)
        {
            lock (_mixGate)
            {
                if (_closed || _failureReported)
                    return;
                _failureReported = true;
            }

            Log.Error("Audioaufnahme unerwartet beendet.", failure);
            _onFailure(failure);
        }

        public RecordingResult? Finish()
        {
            // Channels are stopped before _mixGate is taken, because their callbacks enter
            // OnSamples under that lock; waiting for them while holding it would stall each wait
            // until its 2 s timeout.
            StopChannels();
            lock (_mixGate)
            {
                try
                {
                    if (_channels.Count == 2)
                        MixQueues(flushAll: true);
                }
                catch (Exception ex)
                {
                    Log.Warn("Der Rest der Aufnahme konnte nicht mehr geschrieben werden.", ex);
                }

                // Closed before the writer is disposed, so any callback still in flight returns
                // early instead of writing to a disposed writer.
                _closed = true;
                _clock.Stop();
                // Taken before DisposeDevices clears _channels; PeakOf yields 0 for a source kind
                // that never existed.
                Levels = new CaptureLevels(
                    HasMicrophone: _channels.Any(c => !c.IsLoopback),
                    HasSystem: _channels.Any(c => c.IsLoopback),
                    MicrophonePeak: PeakOf(false),
                    SystemPeak: PeakOf(true));

                // Duration counts samples actually written. Example: 48,000 samples / 16,000 Hz =
                // 3 s.
                var duration = TimeSpan.FromSeconds(_samplesWritten / (double)TargetSampleRate);
                try
                {
                    _writer?.Dispose();
                }
                catch (Exception ex)
                {
                    throw WriteFailure("Die Aufnahme konnte nicht vollständig gespeichert werden", ex);
                }
                finally
                {
                    _writer = null;
                    DisposeDevices();
                }
                // Level-only sessions return null even though levels are still recorded.
                return _filePath is null ? null : new RecordingResult(_filePath, duration, _peak);
            }
        }

        private float PeakOf(bool isLoopback) =>
            _channels.Where(c => c.IsLoopback == isLoopback).Select(c => c.Peak).DefaultIfEmpty(0).Max();

        public void Abort()
        {
            StopChannels();
            lock (_mixGate)
            {
                _closed = true;
                _clock.Stop();
                // The writer is disposed first so its file handle is released before the delete
                // below.
                try { _writer?.Dispose(); } catch { /* we are aborting; the file is deleted below */ }
                _writer = null;
                DisposeDevices();
            }
            if (_filePath is not null)
            {
                try { File.Delete(_filePath); }
                catch (Exception ex) { Log.Warn("Temporäre Aufnahme konnte nicht gelöscht werden.", ex); }
            }
        }

        private void StopChannels()
        {
            foreach (var channel in _channels)
                channel.RequestStop();
            foreach (var channel in _channels)
                channel.WaitStopped(TimeSpan.FromSeconds(2));
        }

        private void DisposeDevices()
        {
            foreach (var channel in _channels)
                channel.Dispose();
            _channels.Clear();
            StopSilenceStream();
        }

        private void StopSilenceStream()
        {
            try
            {
                _silencePlayer?.Stop();
                _silencePlayer?.Dispose();
            }
            catch { /* teardown only */ }
            _silencePlayer = null;
        }
    }

    /// <summary>
    /// One capture device wired to float mono, 16 kHz output.
    ///
    /// Frame callback (capture thread): decode, promote to mono, resample — no locks ever wait on the
    /// UI thread, and the per-frame buffer is stable until the next callback.
    /// </summary>
    private sealed class SourceChannel : IDisposable
    {
        private readonly CaptureSession _session;
        private readonly IWaveIn _capture;
        private readonly bool _isLoopback;
        private readonly string _name;
        private readonly SampleDecoder _decoder;
        private readonly PushResampler _resampler;
        private volatile bool _stopRequested;
        private bool _started;
        /// <summary>Set only when the capture thread has actually stopped (or after StopRecording failed).</summary>
        private readonly ManualResetEventSlim _stopped = new(false);
        private float[] _mono = new float[4800]; // 100 ms @ 48 kHz; grows on demand
        public FloatQueue Queue { get; } = new();

        public SourceChannel(CaptureSession session, IWaveIn capture, bool isLoopback, string name)
        {
            _session = session;
            _capture = capture;
            _isLoopback = isLoopback;
            _name = name;
            _decoder = SampleDecoder.Create(capture.WaveFormat);
            _resampler = new PushResampler(capture.WaveFormat.SampleRate, TargetSampleRate);
            _capture.DataAvailable += OnDataAvailable;
            // Subscribed in the constructor, before Start, so no early buffer or stop event is
            // missed.
            _capture.RecordingStopped += OnRecordingStopped;
            Log.Info($"Audioquelle {name}: {capture.WaveFormat}");
        }

        public bool IsLoopback => _isLoopback;
        public float Peak { get; private set; }

        public void TrackPeak(float[] samples, int count)
        {
            float peak = Peak;
            for (int i = 0; i < count; i++)
            {
                float value = Math.Abs(samples[i]);
                if (value > peak)
                    peak = value;
            }
            // Per-source peak before mixing, capped at 1 like the written signal.
            Peak = Math.Min(peak, 1f);
        }

        public void Start()
        {
            _capture.StartRecording();
            _started = true;
        }

        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            if (e.BytesRecorded <= 0 || _stopRequested) return;
            try
            {
                int frames = _decoder.FrameCount(e.BytesRecorded);
                if (_mono.Length < frames) _mono = new float[frames];

                // Muted or suppressed input still yields the same number of zeroed frames and
                // still passes through the resampler, so the written timeline keeps advancing at
                // the real rate.
                if (_session.IsMuted(_isLoopback) || (_isLoopback && _session.IsLoopbackSuppressed))
                {
                    Array.Clear(_mono, 0, frames);
                }
                else
                {
                    _decoder.ToMono(e.Buffer, e.BytesRecorded, _mono);
                }
                var resampled = _resampler.Process(_mono, frames, out int count);
                _session.OnSamples(this, resampled, count);
            }
            catch (Exception ex)
            {
                // A CaptureFailedException from Write (WriteFailed) is passed on unchanged;
                // anything else is reported as a lost device. ReportFailure forwards only the
                // first report per session.
                _session.ReportFailure(ex as CaptureFailedException ?? new CaptureFailedException(
                    CaptureFailure.DeviceLost,
                    _isLoopback ? "Das System-Audio liefert kein verwertbares Signal mehr."
                                : "Das Mikrofon liefert kein verwertbares Signal mehr.", ex));
            }
        }

        /// <summary>
        /// Fires for intended stops, unplugged devices and fatal mid-stream errors. A non-null
        /// exception that did not come from our own <see cref="RequestStop"/> means this source is
        /// dead — the session is reported failed so dictation cannot keep writing from a device
        /// that stopped delivering.
        /// </summary>
        private void OnRecordingStopped(object? sender, StoppedEventArgs e)
        {
            // Set before reporting so StopChannels/Discard waiters are released even while the
            // failure handler runs.
            _stopped.Set();
            // A null exception or a stop we requested is a normal end and is not reported.
            if (e.Exception is not null && !_stopRequested)
            {
                _session.ReportFailure(new CaptureFailedException(
                    CaptureFailure.DeviceLost,
                    _isLoopback ? "Das Wiedergabegerät für das System-Audio wurde getrennt."
                                : "Das Mikrofon wurde getrennt.", e.Exception));
            }
        }

        public void RequestStop()
        {
            // Set before StopRecording so late DataAvailable callbacks are dropped and the
            // resulting RecordingStopped is not treated as a failure.
            _stopRequested = true;
            // A channel that never started has no capture thread to wait for.
            if (!_started) { _stopped.Set(); return; }
            try { _capture.StopRecording(); }
            catch (Exception ex)
            {
                Log.Warn(_name + ": StopRecording fehlgeschlagen.", ex);
                // Unblocks WaitStopped immediately when the capture thread could not be told to
                // stop.
                _stopped.Set(); // make sure callers never wait on a thread we could not reach
            }
        }

        public void WaitStopped(TimeSpan timeout)
        {
            // A timeout is only logged; teardown continues and the device is disposed anyway.
            if (!_stopped.Wait(timeout))
                Log.Warn(_name + ": Capture-Thread hat nicht rechtzeitig gestoppt.", null);
        }

        public void Dispose()
        {
            // Handlers are detached before the capture is disposed so no callback reaches a
            // session that is tearing down.
            _capture.DataAvailable -= OnDataAvailable;
            _capture.RecordingStopped -= OnRecordingStopped;
            try { _capture.Dispose(); } catch { }
            _stopped.Dispose();
        }
    }
}

/// <summary>
/// Decodes acquired frames to float mono regardless of channel count and sample format:
/// all channels of a frame are summed and scaled by 1/min(channels, 2), so a mono source is
/// never boosted and a stereo source is averaged.
/// </summary>
internal sealed class SampleDecoder
{
    private readonly int _channels;
    private readonly int _bytesPerSample;
    private readonly bool _isFloat;

    private SampleDecoder(int channels, int bitsPerSample, bool isFloat)
    {
        _channels = channels;
        _bytesPerSample = bitsPerSample / 8;
        _isFloat = isFloat;
    }

    public static SampleDecoder Create(WaveFormat format)
    {
        bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat;
        bool isPcm = format.Encoding == WaveFormatEncoding.Pcm;
        // For WaveFormatExtensible the Encoding tag does not give the sample type; SubFormat
        // decides.
        if (format is WaveFormatExtensible ext)
        {
            isFloat = ext.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
            isPcm = ext.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_PCM;
        }

        if (isFloat && format.BitsPerSample == 32)
            return new SampleDecoder(format.Channels, 32, true);
        if (isPcm && format.BitsPerSample is 16 or 24 or 32)
            return new SampleDecoder(format.Channels, format.BitsPerSample, false);
        // Other formats, such as 8-bit PCM, throw here; the SourceChannel constructor propagates
        // this, so Start fails for that device.
        throw new NotSupportedException($"Nicht unterstütztes Audioformat: {format}");
    }

    /// <summary>
    /// Partial trailing frames are dropped. Example: stereo 32-bit float is 8 bytes per frame; 3840
    /// bytes → 480 frames (10 ms at 48 kHz).
    /// </summary>
    public int FrameCount(int bytes) => bytes / (_bytesPerSample * _channels);

    public void ToMono(byte[] buffer, int bytes, float[] mono)
    {
        int frames = FrameCount(bytes);
        int offset = 0;
        float scale = 1f / Math.Min(_channels, 2);
        for (int frame = 0; frame < frames; frame++)
        {
            float sum = 0;
            for (int channel = 0; channel < _channels; channel++)
            {
                sum += Read(buffer, offset);
                offset += _bytesPerSample;
            }
            mono[frame] = sum * scale;
        }
    }

    private float Read(byte[] buffer, int offset) => _isFloat
        ? BitConverter.ToSingle(buffer, offset)
        : _bytesPerSample switch
        {
            2 => BitConverter.ToInt16(buffer, offset) / 32768f,
            3 => ((buffer[offset] << 8 | buffer[offset + 1] << 16 | buffer[offset + 2] << 24) >> 8) / 8_388_608f,
            _ => BitConverter.ToInt32(buffer, offset) / 2_147_483_648f
        };
}
