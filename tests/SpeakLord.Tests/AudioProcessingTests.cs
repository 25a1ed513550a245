/*
 * Checks how AudioProcessingService.Prepare turns a recording into upload chunks, using tone WAVs
 * that ToneWav writes into fresh folders from TestEnvironment. One test expects the recording
 * itself as the single wav chunk; the other expects a long recording cut at its pauses into three
 * contiguous wav chunks.
 */
using NAudio.Wave;
using SpeakLord.Models;
using SpeakLord.Services;

namespace SpeakLord.Tests;

public class AudioProcessingTests
{
    [Theory]
    [InlineData(SttTransportMode.Standard)]
    [InlineData(SttTransportMode.MultimodalChat)]
    public void Without_Media_Foundation_the_recording_itself_is_sent_as_wav(SttTransportMode transport)
    {
        // Media Foundation (Windows) is missing here, so no m4a/mp3 can be encoded.
        var wav = ToneWav.TwoSounds(Path.Combine(TestEnvironment.NewFolder(), "rec_1.wav"));

        var prepared = new AudioProcessingService().Prepare(wav, transport);

        var chunk = Assert.Single(prepared.Chunks);
        Assert.Equal((wav, "wav", "audio/wav", TimeSpan.Zero), (chunk.Path, chunk.Format, chunk.MimeType, chunk.Start));
        // TwoSounds writes 0.5 + 1 + 1 + 0.5 + 0.5 = 3.5 s.
        Assert.Equal(3.5, chunk.Duration.TotalSeconds, 3);
        prepared.Cleanup();
        // The chunk is the recording itself, so Cleanup must leave it in place.
        Assert.True(File.Exists(wav));
    }

    [Fact]
    public void A_long_recording_is_split_into_wav_chunks_at_its_pauses()
    {
        // Three 9 s sounds with 1 s pauses; chunks may hold at most 12 s.
        var dir = TestEnvironment.NewFolder();
        var wav = ToneWav.Write(Path.Combine(dir, "rec_2.wav"),
            (9, 0.3), (1, 0), (9, 0.3), (1, 0), (9, 0.3));

        var prepared = new AudioProcessingService().Prepare(wav, SttTransportMode.Standard,
            maxBytes: 20L * 1024 * 1024, maxDuration: TimeSpan.FromSeconds(12));

        Assert.Equal(3, prepared.Chunks.Count);
        var end = TimeSpan.Zero;
        foreach (var chunk in prepared.Chunks)
        {
            // Contiguous, each cut in the middle of a pause, each file as long as its chunk.
            Assert.Equal(end, chunk.Start);
            Assert.InRange(chunk.Duration.TotalSeconds, 5, 12);
            using (var reader = new WaveFileReader(chunk.Path))
                Assert.Equal(chunk.Duration.TotalSeconds, reader.TotalTime.TotalSeconds, 3);
            end = chunk.Start + chunk.Duration;
        }
        Assert.Equal(29, end.TotalSeconds, 3);
        // The pauses lie at 9–10 s and 19–20 s, so the cuts fall inside them, and with the 12 s
        // limit no chunk holds two sounds.
        Assert.InRange(prepared.Chunks[1].Start.TotalSeconds, 9, 10);
        Assert.InRange(prepared.Chunks[2].Start.TotalSeconds, 19, 20);

        prepared.Cleanup();
        // Cleanup deletes the chunk files but keeps the recording.
        Assert.Equal([wav], Directory.GetFiles(dir));
    }
}
