using Microsoft.AspNetCore.Builder;
using NAudio.Wave;
using SpeakLord.Stubs;

namespace SpeakLord.Tests;

/// <summary>The stand-in AI server of stubs/, started in-process on a free loopback port.</summary>
public sealed class AiStandIn : IAsyncLifetime
{
    private WebApplication? _app;

    /// <summary>The OpenAI-compatible base URL, e.g. "http://127.0.0.1:41234/v1".</summary>
    public string BaseUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        _app = await StubServer.StartAsync(["--port", "0"]);
        BaseUrl = StubServer.UrlOf(_app) + "/v1";
    }

    public async Task DisposeAsync() => await _app!.StopAsync();
}

/// <summary>Recordings as the capture writes them: 16 kHz mono 16-bit PCM.</summary>
internal static class ToneWav
{
    /// <summary>Writes stretches of (seconds, amplitude): a 440 Hz tone, or silence for amplitude 0.</summary>
    public static string Write(string path, params (double Seconds, double Amplitude)[] stretches)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(16000, 16, 1));
        long n = 0;
        foreach (var (seconds, amplitude) in stretches)
            for (int i = 0; i < (int)(seconds * 16000); i++, n++)
                writer.WriteSample((float)(amplitude * Math.Sin(2 * Math.PI * 440 * n / 16000)));
        return path;
    }

    /// <summary>Two sounds with a pause: 0.5–1.5 s and 2.5–3.0 s of 3.5 s.</summary>
    public static string TwoSounds(string path) => Write(path, (0.5, 0), (1, 0.3), (1, 0), (0.5, 0.3), (0.5, 0));
}
