/*
 * Drives OpenAiClientService against the AiStandIn fixture server: transcription in both transport
 * modes, with and without timestamps; chat-based dictation cleanup and selection editing; and the
 * connection tests and model list. One fixture instance serves every test in the class, and each
 * config uses the custom preset and the fixture's base URL.
 */
using SpeakLord.Models;
using SpeakLord.Services;

namespace SpeakLord.Tests;

/// <summary>OpenAiClientService against the stand-in server on a loopback port.</summary>
public class OpenAiClientTests(AiStandIn aiStandIn) : IClassFixture<AiStandIn>
{
    private readonly OpenAiClientService _api = new();

    /// <summary>
    /// No API key is set, so requests go to the fixture without one.
    /// </summary>
    private SttConfig Stt(SttTransportMode transport = SttTransportMode.Standard) =>
        new() { ProviderPreset = "custom", BaseUrl = aiStandIn.BaseUrl, ModelName = "whisper-1", TransportMode = transport };

    private LlmConfig Llm(string key = "") =>
        new() { ProviderPreset = "custom", BaseUrl = aiStandIn.BaseUrl, ModelName = "gpt-4o-mini", ApiKey = key };

    [Theory]
    [InlineData(SttTransportMode.Standard)]
    [InlineData(SttTransportMode.MultimodalChat)]
    public async Task A_recording_is_transcribed_as_text_and_with_timestamps(SttTransportMode transport)
    {
        // The recording holds two sounds, which the fixture reports as 0,5 to 1,5 and 2,5 to 3,0
        // seconds.
        var wav = ToneWav.TwoSounds(Path.Combine(TestEnvironment.NewFolder(), "rec.wav"));
        var chunk = new AudioChunk(wav, TimeSpan.Zero, TimeSpan.FromSeconds(3.5), "wav");

        var text = await _api.TranscribeAsync(Stt(transport), chunk, null, CancellationToken.None);
        // The third argument passes earlier speech as context; the expected text stays the same
        // with it.
        var timed = await _api.TranscribeTimedAsync(Stt(transport), chunk, "davor gesagt", CancellationToken.None);

        Assert.StartsWith("Abschnitt 1 von 0,5 bis 1,5 Sekunden", text);
        Assert.Contains("Abschnitt 2 von 2,5 bis 3,0 Sekunden", text);
        // The timed text carries no [MM:SS] marks; the items hold the times relative to the chunk.
        Assert.Equal(text, timed.Text);
        Assert.NotNull(timed.Items);
        Assert.StartsWith("Abschnitt", timed.Items![0].Text);
        // The second sound's item starts between 2 and 2.5 s, in line with the second span named
        // in the text.
        Assert.Contains(timed.Items, item => item.Start is >= 2 and <= 2.5 && item.Text.StartsWith("Abschnitt"));
        Assert.InRange(timed.Items[0].Start, 0, 0.5);
    }

    [Fact]
    public async Task A_dictation_is_cleaned_up_by_the_llm()
    {
        var mode = new VoiceMode { Id = "clean", Name = "Diktat bereinigt" };
        var (system, user) = PromptBuilder.BuildDictation(mode, "  das   ist ein test ");

        var reply = await _api.ChatAsync(Llm(), system, user, CancellationToken.None);

        // The expected text shows the extra spaces collapsed, the first letter capitalised and a
        // full stop added.
        Assert.Equal("Das ist ein test.", PromptBuilder.CleanLlmOutput(reply));
    }

    [Fact]
    public async Task An_edit_instruction_gives_the_edited_selection()
    {
        const string selected = "Wir treffen uns am Montag um 10 Uhr.";
        var (system, user) = PromptBuilder.BuildEdit(selected, "ersetze „Montag“ durch „Dienstag“ bitte", "Immer per Du.");

        var reply = await _api.ChatAsync(Llm(), system, user, CancellationToken.None);

        // The selection is passed along with the reply when the output is cleaned.
        Assert.Equal("Wir treffen uns am Dienstag um 10 Uhr.", PromptBuilder.CleanLlmOutput(reply, selected));
    }

    [Fact]
    public async Task Connection_tests_and_model_list_report_what_the_provider_answers()
    {
        var stt = await _api.TestSttAsync(Stt(), CancellationToken.None);
        var llm = await _api.TestLlmAsync(Llm(), CancellationToken.None);
        var models = await _api.ListModelsAsync(Llm(), CancellationToken.None);
        // The key sk-invalid makes the fixture refuse the request with 401.
        var refused = await _api.TestLlmAsync(Llm(key: "sk-invalid"), CancellationToken.None);

        Assert.True(stt.Success, stt.Message);
        // A successful STT test reports the fixture's answer to a test tone.
        Assert.Contains("Antwort auf Testton: „Abschnitt 1", stt.Message);
        Assert.Equal((true, "Verbindung erfolgreich (HTTP 200). Antwort: „OK“"), (llm.Success, llm.Message));
        Assert.Contains("whisper-1", models);
        Assert.Contains("gpt-4o-mini", models);
        // The model list comes back sorted without regard to case.
        Assert.Equal(models.Order(StringComparer.OrdinalIgnoreCase), models);
        Assert.False(refused.Success);
        Assert.Equal(401, refused.StatusCode);
        // A refused key gives a German message that points to the KI / API settings before the
        // HTTP details.
        Assert.StartsWith("Der API-Key wurde abgelehnt. Prüfe ihn unter „KI / API“. HTTP 401 (Unauthorized): Incorrect API key provided.", refused.Message);
    }
}
