/*
 * Describes the speaker-recognition model files and installs them into a folder under
 * AppPaths.DataDir. Files fixes each file's relative path, source, size and SHA-256. The path
 * properties pick entries by index, AreInstalled checks only existence and size, and
 * ConfirmationText reports the summed size. The public DownloadAsync passes a NetworkGuard handler
 * to the internal overload. That overload streams each missing file into a .part file, verifies
 * its hash, moves it into place and reports cumulative bytes to the progress callback.
 */
using System.Net.Http;
using System.Security.Cryptography;
using SpeakLord.Infrastructure;

namespace SpeakLord.Speakers;

/// <summary>
/// Die für die Sprecher-Erkennung gebrauchten Modelle, ihr Verzeichnis und ihr Download.
/// </summary>
public static class SpeakerModels
{
    /// <summary>Eine Modelldatei: Pfad relativ zum Modellordner, Quelle, erwartete Größe und SHA-256.</summary>
    public sealed record ModelFile(string RelativePath, string Url, long Size, string Sha256);

    /// <summary>Die Modelldateien: NVIDIA Nemotron 3 Diarization in der int8/Q4-Ausführung mit
    /// externem Gewichtsdatenblock und NVIDIA TitaNet-Small.</summary>
    public static readonly IReadOnlyList<ModelFile> Files =
    [
        new ModelFile(Path.Combine("nemotron3-diarization", "model_q4.onnx"),
            Base + "model_q4.onnx", 359_731,
            "3e5e93dfd8289770343c402079d36034faa4a2eac260f66115f85ba9a2de41b2"),
        new ModelFile(Path.Combine("nemotron3-diarization", "model_q4.onnx_data"),
            Base + "model_q4.onnx_data", 82_768_000,
            "4513ed877d7cb83944bcb27c747221a7180e03f790d1c703e50af01792b7b8f4"),
        new ModelFile(Path.Combine("titanet", "nemo_en_titanet_small.onnx"),
            EmbeddingUrl,
            40_257_283,
            "ad4a1802485d8b34c722d2a9d04249662f2ece5d28a7a039063ca22f515a789e")
    ];

    /// <summary>
    /// Constants are compile-time values, so Files can use them even though they are declared after
    /// it.
    /// </summary>
    private const string Base = "https://huggingface.co/onnx-community/Nemotron-3-Diarization-ONNX/resolve/main/onnx/";
    private const string EmbeddingUrl = "https://github.com/k2-fsa/sherpa-onnx/releases/download/speaker-recongition-models/nemo_en_titanet_small.onnx";

    public const string LicenseSummary = "NVIDIA Nemotron 3 Diarization (OpenMDW-1.1, von Hugging Face) und NVIDIA TitaNet-Small (Apache-2.0, von GitHub)";

    /// <summary>Der Modellordner unter den Programm-Daten.</summary>
    public static string Directory => Path.Combine(AppPaths.DataDir, "models");
    /// <summary>
    /// These paths are index-coupled to Files: entry 0 is the diarization model, entry 2 the
    /// embedding model, and entry 1 is the .onnx_data file placed in the same folder as entry 0, so
    /// reordering Files changes what these return.
    /// </summary>
    public static string DiarizationModelPath => Path.Combine(Directory, Files[0].RelativePath);
    public static string EmbeddingModelPath => Path.Combine(Directory, Files[2].RelativePath);
    /// <summary>
    /// With the current entries, 359,731 + 82,768,000 + 40,257,283 = 123,385,014 bytes, which
    /// ConfirmationText shows as about 118 MB.
    /// </summary>
    public static long TotalBytes => Files.Sum(f => f.Size);

    public static string ConfirmationText() =>
        "Für die Sprecher-Erkennung lädt SpeakLord jetzt einmalig zwei Modelle herunter:\n\n" +
        $"•  {LicenseSummary}\n\n" +
        $"Download: rund {TotalBytes / (1024.0 * 1024.0):0} MB. Die Dateien kommen direkt von Hugging Face und GitHub; diese " +
        "Anbieter erfahren dabei deine IP-Adresse und die Versionsnummer von SpeakLord. Danach läuft die Erkennung " +
        "vollständig auf diesem PC.\n\nLizenzen im Einzelnen: Einstellungen → Allgemein & Hotkey → „Lizenzhinweise anzeigen“.\n\nJetzt herunterladen?";

    /// <summary>User-Agent für den Download mit der installierten Programmversion.</summary>
    internal static string UserAgent => "SpeakLord/" + Updates.UpdateService.InstalledVersion;

    /// <summary>Sind alle Modelldateien vorhanden und haben die erwartete Größe — schnelle Prüfung ohne
    /// erneutes Lesen und Abgleichen der Prüfsummen.</summary>
    public static bool AreInstalled => Files.All(f =>
    {
        // A corrupted file of the right size still counts as installed; hashes are checked only
        // during download.
        var info = new FileInfo(Path.Combine(Directory, f.RelativePath));
        return info.Exists && info.Length == f.Size;
    });

    /// <summary>Threadzahl für die Inferenz: die Hälfte der Kerne, begrenzt auf 1 bis 8.</summary>
    public static int Threads => Math.Clamp(Environment.ProcessorCount / 2, 1, 8);

    /// <summary>Lädt alle Modelldateien in den Modellordner.</summary>
    public static Task DownloadAsync(IProgress<long>? progress, CancellationToken ct) =>
        DownloadAsync(NetworkGuard.CreateHandler(() => new SocketsHttpHandler()), Files, Directory, progress, ct);

    /// <summary>
    /// Lädt fehlende Modelldateien nach, prüft jeweils die Prüfsumme und verschiebt die Datei erst danach
    /// an ihren Platz. Der Handler ist austauschbar; produktiv kommt er von NetworkGuard.
    /// </summary>
    internal static async Task DownloadAsync(HttpMessageHandler handler, IReadOnlyList<ModelFile> files,
        string directory, IProgress<long>? progress, CancellationToken ct)
    {
        // HttpClient takes ownership of the handler and disposes it along with itself; with the
        // infinite timeout, a stalled download stops only through ct.
        using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        long completed = 0;
        foreach (var file in files)
        {
            var target = Path.Combine(directory, file.RelativePath);
            var info = new FileInfo(target);
            // Files already present with the expected size are skipped but still counted, so
            // progress stays cumulative against TotalBytes and a rerun continues after the last
            // completed file.
            if (info.Exists && info.Length == file.Size)
            {
                completed += file.Size;
                progress?.Report(completed);
                continue;
            }
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var partial = target + ".part";
            try
            {
                // ResponseHeadersRead lets the body be streamed in 64 KiB chunks instead of being
                // buffered whole in memory.
                using (var response = await http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException(
                            $"Der Server hat {Path.GetFileName(target)} nicht geliefert (HTTP {(int)response.StatusCode}). " +
                            "Bitte später erneut versuchen.", null, response.StatusCode);
                    await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                    await using var destination = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);
                    var buffer = new byte[65536];
                    long written = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        written += read;
                        // Progress is the total number of bytes so far across all files, not per
                        // file.
                        progress?.Report(completed + written);
                    }
                }
                // The hash is computed only after the using block has closed both streams, because
                // the write stream was opened with FileShare.None and must be flushed first;
                // ComputeSha256Async returns lowercase hex, and the comparison ignores case
                // anyway.
                if (!string.Equals(await ComputeSha256Async(partial, ct).ConfigureAwait(false), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Die heruntergeladene Datei {Path.GetFileName(target)} hat eine unerwartete Prüfsumme und wurde verworfen.");
                // overwrite replaces a leftover target file of the wrong size.
                File.Move(partial, target, overwrite: true);
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation or a wrong hash, removes the .part file; a
                // failed delete is only logged, so the original exception still propagates, and
                // files finished earlier stay installed.
                try { File.Delete(partial); }
                catch (Exception cleanup) { Log.Warn("Unvollständiger Download " + partial + " konnte nicht gelöscht werden.", cleanup); }
                // An HttpRequestException without a status code means no HTTP response arrived,
                // since the one thrown above always carries the status. It is rewrapped with a
                // connection message, and all other exceptions are rethrown unchanged.
                if (ex is HttpRequestException h && !h.StatusCode.HasValue)
                    throw new HttpRequestException("Der Download-Server ist nicht erreichbar. Bitte die Internetverbindung prüfen.", ex);
                throw;
            }
            completed += file.Size;
            progress?.Report(completed);
            Log.Info("Sprecher-Modell installiert: " + file.RelativePath);
        }
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        // Lowercase hex, 64 characters for a SHA-256 digest.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
