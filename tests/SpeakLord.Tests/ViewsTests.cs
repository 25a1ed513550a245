using NAudio.Wave;
using SpeakLord.Services;

namespace SpeakLord.Tests;

// The settings window itself (SettingsWindow, App) derives from WPF types, whose assemblies exist
// only as Windows images: the runtime here cannot load them, so only what lies below the window runs.
public class ViewsTests
{
    [Fact]
    public async Task The_waveform_of_a_recording_shows_where_it_is_loud_and_where_silent()
    {
        // One second as the recorder writes it (16 kHz mono 16 bit): silence, then a tone at half scale.
        var path = Path.Combine(TestEnvironment.NewFolder(), "aufnahme.wav");
        using (var writer = new WaveFileWriter(path, new WaveFormat(16000, 16, 1)))
            for (var i = 0; i < 16000; i++)
                writer.WriteSample(i < 8000 ? 0f : 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 16000));

        var peaks = await WaveformPeaks.ComputeAsync(path, 1024, default);

        Assert.Equal(1024, peaks.Length);
        Assert.All(peaks[..511], p => Assert.Equal(0f, p));
        // Scaled so the loudest bucket is 1; every bucket of the tone holds a crest near it.
        Assert.Equal(1f, peaks.Max());
        Assert.All(peaks[513..], p => Assert.InRange(p, 0.9f, 1f));
        // The player drops a cancelled computation when another entry is chosen.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => WaveformPeaks.ComputeAsync(path, 1024, new CancellationToken(true)));
    }
}
