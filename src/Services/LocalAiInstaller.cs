using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using SpeakLord.Infrastructure;

namespace SpeakLord.Services;

/// <summary>
/// Ein Eintrag im Katalog der lokalen KI: ein Server-Paket (ZIP, entpackt nach
/// <c>runtime/&lt;Runtime&gt;/</c>) oder eine Modelldatei (nach <c>models/&lt;File&gt;</c>).
/// The catalog file is a JSON array of these, with camelCase names (<c>id</c>, <c>version</c>,
/// <c>title</c>, <c>url</c>, <c>size</c>, <c>sha256</c>, <c>runtime</c> or <c>file</c>, <c>group</c>,
/// <c>minVramGb</c>, <c>minAppVersion</c>).
/// </summary>
public sealed record CatalogItem
{
    public string Id { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    /// <summary>Relative to the catalog in the file; absolute once loaded.</summary>
    public string Url { get; init; } = string.Empty;
    public long Size { get; init; }
    public string Sha256 { get; init; } = string.Empty;
    /// <summary>Folder name under <c>runtime/</c> (e.g. <c>llama</c>, <c>whisper-cpu</c>, <c>whisper-cuda</c>).</summary>
    public string? Runtime { get; init; }
    /// <summary>File name under <c>models/</c>.</summary>
    public string? File { get; init; }
    /// <summary>Items of one group are alternatives; <see cref="LocalAiInstaller.Choose"/> takes one of them.</summary>
    public string? Group { get; init; }
    public double MinVramGb { get; init; }
    public string? MinAppVersion { get; init; }
}

/// <summary>
/// Lädt Server und Modelle der lokalen KI aus dem Katalog in den Ordner aus <see cref="LocalAiLayout"/>:
/// fortsetzbar, mit SHA-256-Prüfung, und merkt sich die installierten Fassungen in <c>installed.json</c>.
/// </summary>
public sealed class LocalAiInstaller
{
    public const string DefaultCatalogUrl = "https://downloads.example/speaklord/local-ai/catalog.json";
    public const string CatalogUrlEnvVar = "SPEAKLORD_LOCAL_AI_CATALOG_URL";
    public const string InstalledFileName = "installed.json";

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    // One connection pool for every installer; no overall timeout, a model is several GB.
    private static readonly HttpClient Http = CreateHttpClient();

    public static string CatalogUrl
        => Environment.GetEnvironmentVariable(CatalogUrlEnvVar) is { } env && !string.IsNullOrWhiteSpace(env) ? env.Trim() : DefaultCatalogUrl;

    public static LocalAiInstaller Create() => new();

    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient(NetworkGuard.CreateHandler(() => new SocketsHttpHandler { UseCookies = false })) { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"SpeakLord/{Updates.UpdateService.InstalledVersion}");
        return client;
    }

    /// <summary>Lädt den Katalog; die Adressen seiner Einträge sind danach absolut.</summary>
    public async Task<IReadOnlyList<CatalogItem>> LoadCatalogAsync(string url, CancellationToken ct)
    {
        var catalogUri = RequireSafeUrl(new Uri(url));
        using var response = await Http.GetAsync(catalogUri, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Der Katalog der lokalen KI ist nicht abrufbar (HTTP {(int)response.StatusCode}).");
        var items = JsonSerializer.Deserialize<List<CatalogItem>>(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false), Json) ?? [];

        return items.Select(item =>
        {
            // A name from the catalog must stay inside the local-AI folder.
            static bool Plain(string? name) => !string.IsNullOrWhiteSpace(name) && name == Path.GetFileName(name) && name.Trim('.').Length > 0;
            if (item.Id.Length == 0 || item.Version.Length == 0 || item.Size <= 0 || item.Sha256.Length != 64
                || !(item.Runtime is null ? Plain(item.File) : item.File is null && Plain(item.Runtime)))
                throw new InvalidDataException($"Der Katalog der lokalen KI ist fehlerhaft (Eintrag „{item.Id}“).");
            return item with
            {
                Url = RequireSafeUrl(new Uri(catalogUri, item.Url)).AbsoluteUri,
                Title = item.Title.Length > 0 ? item.Title : item.Id,
            };
        }).ToList();
    }

    /// <summary>Installierte Fassungen (Id → Version); leer, wenn nichts installiert ist.</summary>
    public static Dictionary<string, string> LoadInstalled(LocalAiLayout layout)
    {
        var path = Path.Combine(layout.Root, InstalledFileName);
        try
        {
            if (System.IO.File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(path)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Warn("Liste der installierten lokalen KI nicht lesbar.", ex);
        }
        return [];
    }

    /// <summary>
    /// Was zu laden ist: installierte Einträge, deren Fassung sich geändert hat, und gewünschte, die
    /// fehlen – ohne die, die ein neueres SpeakLord brauchen.
    /// </summary>
    public static List<CatalogItem> Plan(IReadOnlyList<CatalogItem> catalog, IReadOnlyDictionary<string, string> installed,
        IReadOnlyCollection<string> wanted, Version appVersion)
        => catalog.Where(item => (installed.TryGetValue(item.Id, out var version) ? version != item.Version : wanted.Contains(item.Id))
                                 && !(Version.TryParse(item.MinAppVersion, out var min) && min > appVersion))
                  .ToList();

    /// <summary>
    /// Die Einträge für diesen PC: aus jeder Gruppe der größte, dessen Grafikspeicher-Bedarf
    /// <paramref name="vramGb"/> nicht übersteigt; Einträge ohne Gruppe einzeln.
    /// </summary>
    public static List<string> Choose(IReadOnlyList<CatalogItem> catalog, double vramGb)
        => catalog.Where(item => item.MinVramGb <= vramGb)
                  .GroupBy(item => item.Group ?? item.Id)
                  .Select(group => group.MaxBy(item => item.MinVramGb)!.Id)
                  .ToList();

    /// <summary>Hinweistext für neue Fassungen, oder <c>null</c>, wenn es keine gibt.</summary>
    public static string? DescribeUpdates(IReadOnlyList<CatalogItem> updates)
        => updates.Count == 0
            ? null
            : "Für die KI auf diesem PC gibt es neue Fassungen: " + string.Join(", ", updates.Select(i => $"{i.Title} {i.Version}"))
              + ". „Nach neuen Fassungen suchen“ unter KI / API lädt sie.";

    /// <summary>
    /// Lädt die Einträge nacheinander in <paramref name="layout"/>. Ein abgebrochener Download wird beim
    /// nächsten Aufruf fortgesetzt; jede Datei muss ihre Prüfsumme bestehen. Nach jedem Eintrag steht
    /// seine Fassung in <c>installed.json</c>. Laufende Server dieser Dateien vorher beenden.
    /// </summary>
    public async Task InstallAsync(LocalAiLayout layout, IReadOnlyList<CatalogItem> items,
        IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        long total = items.Sum(i => i.Size), finished = 0;
        foreach (var item in items)
        {
            var runtimeDir = Path.Combine(layout.Root, "runtime");
            // Partial files stay inside runtime/ and models/, which the data wipe removes.
            var part = item.Runtime is { } runtime
                ? Path.Combine(runtimeDir, runtime + ".zip.part")
                : Path.Combine(layout.ModelsDir, item.File + ".part");
            Directory.CreateDirectory(Path.GetDirectoryName(part)!);

            await DownloadAsync(item, part, done => progress?.Report(new InstallProgress(item.Title, finished + done, total)), ct)
                .ConfigureAwait(false);

            if (item.Runtime is { } name)
            {
                // Unpacked beside the old folder first, so a broken archive leaves the old server in place.
                var folder = Path.Combine(runtimeDir, name);
                var fresh = folder + ".new";
                if (Directory.Exists(fresh)) Directory.Delete(fresh, true);
                ZipFile.ExtractToDirectory(part, fresh);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                Directory.Move(fresh, folder);
                System.IO.File.Delete(part);
            }
            else
            {
                System.IO.File.Move(part, Path.Combine(layout.ModelsDir, item.File!), overwrite: true);
            }

            var installed = LoadInstalled(layout);
            installed[item.Id] = item.Version;
            FileOps.WriteAllTextAtomic(Path.Combine(layout.Root, InstalledFileName), JsonSerializer.Serialize(installed, Json));
            finished += item.Size;
            progress?.Report(new InstallProgress(item.Title, finished, total));
            Log.Info($"Lokale KI installiert: {item.Id} {item.Version}");
        }
    }

    /// <summary>Lädt nach <paramref name="part"/> weiter, wo ein früherer Versuch aufgehört hat, und prüft Größe und SHA-256.</summary>
    private static async Task DownloadAsync(CatalogItem item, string part, Action<long> report, CancellationToken ct)
    {
        var have = System.IO.File.Exists(part) ? new FileInfo(part).Length : 0;
        if (have > item.Size)
        {
            System.IO.File.Delete(part);
            have = 0;
        }
        if (have < item.Size)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, item.Url);
            if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
            HttpResponseMessage response;
            try
            {
                response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (ex.StatusCode is null)
            {
                throw new HttpRequestException("Der Download-Server ist nicht erreichbar. Bitte die Internetverbindung prüfen.", ex);
            }
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Der Server hat {item.Title} nicht geliefert (HTTP {(int)response.StatusCode}).");
                // A server that ignores the range sends the whole file again.
                if (response.StatusCode != HttpStatusCode.PartialContent) have = 0;

                await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var file = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
                var buffer = new byte[65536];
                long reported = have;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    have += read;
                    if (have > item.Size)
                        throw new InvalidDataException($"{item.Title}: Der Download ist größer als angekündigt.");
                    await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    // At most one report per 4 MB, so a progress bar on the UI thread keeps up.
                    if (have - reported >= 4L << 20)
                    {
                        reported = have;
                        report(have);
                    }
                }
            }
        }

        string hash;
        await using (var stream = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true))
            hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
        if (have != item.Size || !hash.Equals(item.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            System.IO.File.Delete(part);
            throw new InvalidDataException($"{item.Title}: Die heruntergeladene Datei hat eine unerwartete Prüfsumme und wurde verworfen.");
        }
    }

    private static Uri RequireSafeUrl(Uri uri)
    {
        // Plain HTTP only on this PC; everything else over HTTPS.
        if (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            return uri;
        throw new InvalidOperationException("Die lokale KI wird nur über HTTPS geladen.");
    }

    /// <summary>Grafikkarten laut Windows-Registry (Treiberklasse „Display“); außerhalb von Windows leer.</summary>
    public static IReadOnlyList<GraphicsAdapter> DetectGraphics()
    {
        var adapters = new List<GraphicsAdapter>();
        if (!OperatingSystem.IsWindows()) return adapters;

        using var display = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        foreach (var name in display?.GetSubKeyNames() ?? [])
        {
            try
            {
                using var key = display!.OpenSubKey(name);
                if (key?.GetValue("DriverDesc") is not string description) continue;
                // qwMemorySize (QWORD) is exact above 4 GB; the older MemorySize is a DWORD or 4 bytes.
                long bytes = key.GetValue("HardwareInformation.qwMemorySize") switch
                {
                    long q => q,
                    byte[] { Length: >= 8 } b => BitConverter.ToInt64(b),
                    _ => key.GetValue("HardwareInformation.MemorySize") switch
                    {
                        int d => (uint)d,
                        byte[] { Length: >= 4 } b => BitConverter.ToUInt32(b),
                        _ => 0,
                    },
                };
                adapters.Add(new GraphicsAdapter(description, bytes));
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
            {
                // "Properties" and similar keys are not readable.
            }
        }
        return adapters;
    }

    /// <summary>Größter eigener Grafikspeicher in GB; 0 ohne eigene Grafikkarte.</summary>
    public static double DedicatedVramGb(IEnumerable<GraphicsAdapter> adapters)
        => adapters.Where(a => !a.IsIntegrated).Select(a => a.MemoryGb).DefaultIfEmpty(0).Max();
}
