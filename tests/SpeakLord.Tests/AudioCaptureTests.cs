/*
 * Checks that AudioCaptureService, fed by a fake device through its CaptureFactory, turns a 48 kHz
 * stereo tone into a 16 kHz mono WAV file. It also checks that the service reports the recording's
 * duration, peak and levels. The fake device delivers all its audio synchronously when Play is
 * called and raises RecordingStopped when asked to stop.
 */
using NAudio.Wave;
using SpeakLord.Models;
using SpeakLord.Services;

namespace SpeakLord.Tests;

public class AudioCaptureTests
{
    [Fact]
    public void A_recording_through_the_capture_seam_ends_as_a_16_kHz_wav_with_its_duration_and_levels()
    {
        var wav = Path.Combine(Path.GetTempPath(), $"speaklord-capture-{Guid.NewGuid():N}.wav");
        // The 0.5 amplitude sets the expected peak range of 0.45 to 0.55, and the 2 seconds set
        // the duration range of 1.95 to 2.05.
        var source = new ToneSource(new WaveFormat(48000, 16, 2), amplitude: 0.5f, seconds: 2);
        using var capture = new AudioCaptureService { CaptureFactory = _ => source };
        float levels = 0;
        capture.LevelChanged += l => levels = Math.Max(levels, l);
        try
        {
            capture.Start(new AudioSettings { Source = AudioSourceKind.Microphone }, wav);
            // Play raises every buffer before Stop is called, since it runs synchronously on this
            // thread.
            source.Play();
            var result = capture.Stop()!;

            using var reader = new WaveFileReader(wav);
            Assert.Equal(16000, reader.WaveFormat.SampleRate);
            Assert.Equal(1, reader.WaveFormat.Channels);
            Assert.InRange(reader.TotalTime.TotalSeconds, 1.95, 2.05);
            Assert.InRange(result.Duration.TotalSeconds, 1.95, 2.05);
            Assert.InRange(result.PeakLevel, 0.45f, 0.55f);
            Assert.True(capture.LastLevels.HasMicrophone);
            Assert.False(capture.LastLevels.HasSystem);
            Assert.True(levels > 0.1f);
        }
        finally
        {
            File.Delete(wav);
        }
    }

    /// <summary>A capture device that delivers a 440 Hz tone in 10 ms buffers when told to.</summary>
    private sealed class ToneSource(WaveFormat format, float amplitude, double seconds) : IWaveIn
    {
        public WaveFormat WaveFormat { get; set; } = format;
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording() { }

        public void StopRecording() => RecordingStopped?.Invoke(this, new StoppedEventArgs());

        public void Play()
        {
            // At 48 kHz a buffer holds 480 frames (10 ms) and total is 96,000 frames, so Play
            // raises 200 buffers.
            int frames = WaveFormat.SampleRate / 100, total = (int)(WaveFormat.SampleRate * seconds);
            for (int start = 0; start < total; start += frames)
            {
                var buffer = new byte[frames * WaveFormat.BlockAlign];
                for (int i = 0; i < frames; i++)
                {
                    // The sample index runs on across buffers, so the sine continues without a
                    // jump. Every channel gets the same 16-bit sample, written as two bytes at its
                    // interleaved offset.
                    var sample = (short)(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * 440 * (start + i) / WaveFormat.SampleRate));
                    for (int c = 0; c < WaveFormat.Channels; c++)
                        BitConverter.TryWriteBytes(buffer.AsSpan((i * WaveFormat.Channels + c) * 2), sample);
                }
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
            }
        }

        public void Dispose() { }
    }
}
