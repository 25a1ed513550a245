/*
 * Tests the AI that runs on this PC. LocalAiService starts server processes from a LocalAiLayout
 * folder, reports which model each one runs and stops them. LocalAiInstaller loads a catalog over
 * HTTP, plans what to install, downloads with checksum checks and resumes partial downloads, and
 * records installed versions. The server executables are shell scripts that run the StubServer
 * assembly through dotnet, so real processes answer on loopback ports. Installer tests serve a
 * temporary site folder from a StubServer on a free port.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using NAudio.Wave;
using SpeakLord.Models;
using SpeakLord.Services;
using SpeakLord.Stubs;

namespace SpeakLord.Tests;

/// <summary>Tests that set SPEAKLORD_LOCAL_AI_DIR (process-wide) and use the fixed ports 47810/47811.</summary>
[CollectionDefinition(nameof(LocalAiFolder), DisableParallelization = true)]
public sealed class LocalAiFolder;

/// <summary>
/// Joining the collection keeps these tests from running at the same time, because the environment
/// variable and the ports are shared by the whole process.
/// </summary>
[Collection(nameof(LocalAiFolder))]
public sealed class LocalAiServiceTests : IDisposable
{
    /// <summary>
    /// Kept so Dispose can restore the earlier value, which puts the variable back to unset when it
    /// was null.
    /// </summary>
    private readonly string? _before = Environment.GetEnvironmentVariable(LocalAiLayout.RootEnvVar);
    private readonly LocalAiLayout _layout = new(TestEnvironment.NewFolder());
    private readonly LocalAiService _localAi;

    public LocalAiServiceTests()
    {
        // The variable points the service at this test's layout, so it has to be set before the
        // service is built.
        Environment.SetEnvironmentVariable(LocalAiLayout.RootEnvVar, _layout.Root);
        // "$@" passes on every argument the service gives the server, so the stub receives
        // whatever the service launches it with.
        Launcher(_layout.LlamaServer, $"exec dotnet \"{typeof(StubServer).Assembly.Location}\" \"$@\"");
        Launcher(_layout.WhisperCpuServer, $"exec dotnet \"{typeof(StubServer).Assembly.Location}\" \"$@\"");
        Directory.CreateDirectory(_layout.ModelsDir);
        // Only the names matter here: the tests ask for these models by file name.
        File.WriteAllText(Path.Combine(_layout.ModelsDir, "ggml-test.bin"), "whisper");
        File.WriteAllText(Path.Combine(_layout.ModelsDir, "text.gguf"), "llama");
        _localAi = new LocalAiService(new StorageService(TestEnvironment.NewFolder()));
    }

    /// <summary>
    /// Restores the environment variable after the service is disposed, so later tests in the
    /// collection see the value from before this one.
    /// </summary>
    public void Dispose()
    {
        _localAi.Dispose();
        Environment.SetEnvironmentVariable(LocalAiLayout.RootEnvVar, _before);
    }

    /// <summary>
    /// Uses the local preset and the local transcription URL with no API key; without these,
    /// PrepareAsync treats the config as a cloud endpoint and returns null, as the missing-model
    /// test shows.
    /// </summary>
    private static SttConfig LocalStt(string model) => new()
    {
        ProviderPreset = LocalAi.PresetId, BaseUrl = LocalAi.TranscriptionBaseUrl, ModelName = model, ApiKey = string.Empty,
    };

    [Fact]
    public async Task A_local_transcription_starts_whisper_server_from_the_layout_and_stop_ends_it()
    {
        var wav = Path.Combine(TestEnvironment.NewFolder(), "tone.wav");
        // Writes one second of 16 kHz mono audio that is silent except for a tone from sample 4000
        // to 12000 (0.25 s to 0.75 s); the expected text below names 0,3 to 0,8 seconds.
        using (var writer = new WaveFileWriter(wav, new WaveFormat(16000, 16, 1)))
            for (int i = 0; i < 16000; i++) writer.WriteSample(i is > 4000 and < 12000 ? 0.5f * MathF.Sin(i * 0.2f) : 0f);
        // PrepareEndpoint lets the client have the service start the matching local server before
        // the request is sent.
        var client = new OpenAiClientService { PrepareEndpoint = _localAi.PrepareAsync };

        var text = await client.TranscribeAsync(LocalStt("ggml-test.bin"), new AudioChunk(wav, TimeSpan.Zero, TimeSpan.FromSeconds(1), "wav"), null, default);

        Assert.StartsWith("Abschnitt 1 von 0,3 bis 0,8 Sekunden", text);
        Assert.Equal("ggml-test.bin", _localAi.RunningModel(LocalAiRole.Transcription));
        Assert.Null(_localAi.RunningModel(LocalAiRole.Text));
        _localAi.Stop(LocalAiRole.Transcription);
        Assert.Null(_localAi.RunningModel(LocalAiRole.Transcription));
        using var http = new HttpClient();
        // Stop can return before the process has let go of its port, so the health URL is polled
        // up to 20 times, 250 ms apart. A connection error means the server is gone; any answer
        // keeps the loop going until the assertion fails.
        for (int tries = 0; ; tries++)
        {
            try { await http.GetAsync(LocalAi.TranscriptionBaseUrl.Replace("/v1", "/health")); }
            catch (HttpRequestException) { break; }
            Assert.True(tries < 20, "whisper-server still answers after Stop");
            await Task.Delay(250);
        }
    }

    [Fact]
    public async Task Preload_starts_llama_server_with_the_configured_text_model()
    {
        await _localAi.Preload(new LlmConfig { ProviderPreset = LocalAi.PresetId, BaseUrl = LocalAi.TextBaseUrl, ModelName = "text.gguf" });

        Assert.Equal("text.gguf", _localAi.RunningModel(LocalAiRole.Text));
    }

    [Fact]
    public async Task A_missing_model_gives_the_german_error_and_a_cloud_endpoint_starts_nothing()
    {
        // No file with this name is in the models folder, so preparation fails before any process
        // starts.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _localAi.PrepareAsync(LocalStt("ggml-fehlt.bin"), default));
        Assert.Contains("Das lokale Modell „ggml-fehlt.bin“ fehlt", error.Message);

        // With no local preset or URL the config counts as a cloud endpoint: PrepareAsync returns
        // null and no server runs.
        Assert.Null(await _localAi.PrepareAsync(new SttConfig { ModelName = "ggml-test.bin" }, default));
        Assert.Null(_localAi.RunningModel(LocalAiRole.Transcription));
    }

    [Fact]
    public async Task A_server_that_ends_while_starting_reports_its_exit_code_and_last_output()
    {
        // The script writes one line to standard error and exits with 3, so the server ends during
        // startup.
        Launcher(_layout.WhisperCpuServer, "echo 'error: CUDA nicht gefunden' >&2\nexit 3");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _localAi.PrepareAsync(LocalStt("ggml-test.bin"), default));

        // The message carries the exit code and the last line the process wrote.
        Assert.Equal("Die lokale KI hat sich beim Start beendet (Code 3): error: CUDA nicht gefunden", error.Message);
        Assert.Null(_localAi.RunningModel(LocalAiRole.Transcription));
    }

    /// <summary>A shell script standing in for a server .exe.</summary>
    private static void Launcher(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // On Unix the script needs the execute bit to be started directly; Windows has no such
        // file mode, so the call is skipped there.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}

public sealed class LocalAiInstallerTests
{
    private readonly string _site = TestEnvironment.NewFolder();
    private readonly LocalAiLayout _layout = new(TestEnvironment.NewFolder());

    /// <summary>Serves <paramref name="bytes"/> as <paramref name="name"/> and describes it with the hash of <paramref name="hashed"/>.</summary>
    private CatalogItem Item(string id, string version, string name, byte[] bytes, byte[]? hashed = null, bool runtime = false,
        string? group = null, double minVramGb = 0)
    {
        // The file goes into the served site folder under the catalog's relative Url.
        File.WriteAllBytes(Path.Combine(_site, name), bytes);
        // Runtime items take the archive name without its extension and have no File, while model
        // items carry their file name; passing hashed lets a test publish a checksum that does not
        // match the served bytes.
        return new CatalogItem
        {
            Id = id, Version = version, Title = id, Url = name, Size = bytes.Length, Group = group, MinVramGb = minVramGb,
            Sha256 = Convert.ToHexString(SHA256.HashData(hashed ?? bytes)),
            Runtime = runtime ? Path.GetFileNameWithoutExtension(name) : null, File = runtime ? null : name,
        };
    }

    /// <summary>
    /// Writes the items as web-style JSON (camelCase) and loads them back through the installer, so
    /// tests use the items exactly as a loaded catalog returns them.
    /// </summary>
    private async Task<IReadOnlyList<CatalogItem>> Publish(string url, params CatalogItem[] items)
    {
        File.WriteAllText(Path.Combine(_site, "catalog.json"), JsonSerializer.Serialize(items, JsonSerializerOptions.Web));
        return await LocalAiInstaller.Create().LoadCatalogAsync(url + "/catalog.json", default);
    }

    /// <summary>
    /// The inner usings close the entry and then the archive, so the zip's central directory is
    /// written before the buffer is read.
    /// </summary>
    private static byte[] Zip(string entry, string content)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
            writer.Write(content);
        return buffer.ToArray();
    }

    [Fact]
    public async Task Installs_the_catalog_into_an_empty_layout_and_announces_a_newer_version()
    {
        // Port 0 lets the stub take a free port, and UrlOf reports which one it took.
        var app = await StubServer.StartAsync(["--port", "0", "--files", _site]);
        try
        {
            var url = StubServer.UrlOf(app);
            var llama = Item("llama", "b1", "llama.zip", Zip("llama-server.exe", "server"), runtime: true);
            var whisper = Item("whisper", "1", "ggml-tiny.bin", new byte[5000]);
            var catalog = await Publish(url, llama, whisper,
                Item("text-small", "1", "small.gguf", [1, 2, 3], group: "text"),
                Item("text-large", "1", "large.gguf", [4, 5, 6], group: "text", minVramGb: 8));
            var progress = new Collect();

            // Choose picks for a PC with 6 GB of video memory, so text-large, which needs 8, is
            // left out and text-small is taken from the text group; Plan then lists what is not
            // installed yet, for app version 1.0.0.
            var plan = LocalAiInstaller.Plan(catalog, LocalAiInstaller.LoadInstalled(_layout), LocalAiInstaller.Choose(catalog, vramGb: 6), new Version(1, 0, 0));
            await LocalAiInstaller.Create().InstallAsync(_layout, plan, progress, default);

            Assert.Equal("server", File.ReadAllText(_layout.LlamaServer));
            Assert.Equal(["ggml-tiny.bin"], _layout.Models(LocalAiRole.Transcription));
            Assert.Equal(["small.gguf"], _layout.Models(LocalAiRole.Text));
            // The last report names the last item, with done and total both equal to the sum of
            // the three planned sizes.
            Assert.Equal(new InstallProgress("text-small", plan.Sum(i => i.Size), plan.Sum(i => i.Size)), progress.Reports[^1]);
            var installed = LocalAiInstaller.LoadInstalled(_layout);
            Assert.Equal(new Dictionary<string, string> { ["llama"] = "b1", ["whisper"] = "1", ["text-small"] = "1" }, installed);

            // The new catalog raises whisper to version 2 and adds an item that needs app 9.0;
            // with app 1.0.0 that item is skipped and llama is still at b1, so only whisper is
            // planned.
            catalog = await Publish(url, llama, Item("whisper", "2", "ggml-tiny.bin", new byte[6000]),
                Item("needs-new-app", "1", "x.bin", [7]) with { MinAppVersion = "9.0" });
            var updates = LocalAiInstaller.Plan(catalog, installed, ["needs-new-app"], new Version(1, 0, 0));

            Assert.Equal("whisper", Assert.Single(updates).Id);
            Assert.Equal("Für die KI auf diesem PC gibt es neue Fassungen: whisper 2. „Nach neuen Fassungen suchen“ unter KI / API lädt sie.",
                LocalAiInstaller.DescribeUpdates(updates));
        }
        finally
        {
            // Stopping in finally frees the port even when an assertion fails.
            await app.StopAsync();
        }
    }

    [Fact]
    public async Task A_file_with_the_wrong_checksum_is_refused_and_a_partial_download_is_resumed()
    {
        var app = await StubServer.StartAsync(["--port", "0", "--files", _site]);
        try
        {
            var url = StubServer.UrlOf(app);
            var real = RandomNumberGenerator.GetBytes(10_000);
            // The served file differs in its first half: only a download that resumes after the
            // part already on disk yields the real file.
            var served = real.ToArray();
            // The served file starts with 5000 zero bytes, while the .part file on disk holds the
            // real first half, so only a download that resumes at offset 5000 matches the real
            // hash.
            Array.Clear(served, 0, 5000);
            var catalog = await Publish(url, Item("bad", "1", "ggml-bad.bin", real, hashed: [0]), Item("resumed", "1", "ggml-resumed.bin", served, hashed: real));
            Directory.CreateDirectory(_layout.ModelsDir);
            File.WriteAllBytes(Path.Combine(_layout.ModelsDir, "ggml-resumed.bin.part"), real[..5000]);

            // The bad item is published with the hash of a single zero byte, so its download fails
            // the checksum and throws.
            await Assert.ThrowsAsync<InvalidDataException>(() => LocalAiInstaller.Create().InstallAsync(_layout, [catalog[0]], null, default));
            await LocalAiInstaller.Create().InstallAsync(_layout, [catalog[1]], null, default);

            // Only the finished file remains: neither the refused download nor the .part file is
            // left behind.
            Assert.Equal(["ggml-resumed.bin"], Directory.GetFiles(_layout.ModelsDir).Select(Path.GetFileName));
            Assert.Equal(real, File.ReadAllBytes(Path.Combine(_layout.ModelsDir, "ggml-resumed.bin")));
            // Only the item that passed its check is recorded as installed.
            Assert.Equal(new Dictionary<string, string> { ["resumed"] = "1" }, LocalAiInstaller.LoadInstalled(_layout));
        }
        finally
        {
            await app.StopAsync();
        }
    }

    /// <summary>
    /// Keeps every progress report so the test can check the last one.
    /// </summary>
    private sealed class Collect : IProgress<InstallProgress>
    {
        public List<InstallProgress> Reports { get; } = [];
        public void Report(InstallProgress value) => Reports.Add(value);
    }
}
