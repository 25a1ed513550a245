/*
 * Checks a signed update description over HTTPS, downloads the announced program file into a
 * staging folder and later swaps it in for the running program file. The UI reads State, Failure,
 * Latest, Progress and LastError, and every Set call raises Changed. A one-slot semaphore lets
 * only one check, download or discard run at a time; a discard that finds the gate taken cancels
 * the running download and waits its turn. Installation runs through static methods that also work
 * at startup: copy to .new, rename the running file to .old, move .new into place, start it and
 * watch it briefly. If the start fails, the old file comes back and the version is written to a
 * marker that cleanup keeps, so automatic installs skip it; CompleteUpdate and RollBack later tidy
 * up or return to .old.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Services;

namespace SpeakLord.Updates;

/// <summary>
/// Prüft auf neue Versionen, lädt sie und ersetzt die Programmdatei – sicher:
/// jede Datei muss die Signaturprüfung mit dem öffentlichen Schlüssel und den Prüfsummen-Abgleich bestehen,
/// und der Wechsel ist ein Rename mit Rückweg.
/// </summary>
public sealed partial class UpdateService : IDisposable
{
    /// <summary>
    /// Only one holder at a time: CheckAsync, DownloadAsync and the discard path all take it, so
    /// staging files are never cleaned while a download writes them.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose; it ends the background check loop and any discard that is still
    /// waiting for the gate.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards _activeDownload, which the download thread sets and clears while DiscardWhenIdleAsync
    /// reads it from another thread.
    /// </summary>
    private readonly object _downloadLock = new();
    /// <summary>
    /// May be null (test constructor); Mode then falls back to Auto.
    /// </summary>
    private readonly StorageService? _storage;
    private readonly HttpClient _http;
    private readonly System.Security.Cryptography.ECDsa _publicKey;
    private readonly string _manifestUrl;
    private readonly string _exePath;
    private readonly string _stagingDir;
    /// <summary>
    /// Linked source of the download in progress, set only while DownloadCoreAsync runs, so a
    /// discard can cancel it from outside.
    /// </summary>
    private CancellationTokenSource? _activeDownload;
    /// <summary>
    /// Written by the discard caller and read on the download thread. While it is set, the catch
    /// filters in CheckAsync and DownloadAsync treat cancellation as a return to Unknown instead of
    /// a failure.
    /// </summary>
    private volatile bool _discardRequested;

    /// <summary>
    /// Size bounds in bytes, 1 MiB to 600 MiB; Validate rejects any description whose Size falls
    /// outside them.
    /// </summary>
    private const long MinSize = 1024L * 1024;
    private const long MaxSize = 600L * 1024 * 1024;

    /// <summary>
    /// The first background check runs 25 s after StartBackgroundChecks, and each later one runs 6
    /// h after the previous one finished.
    /// </summary>
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// How long a freshly started new version is watched; if it exits within this time, the start
    /// counts as failed.
    /// </summary>
    private static readonly TimeSpan EarlyExitWatch = TimeSpan.FromSeconds(4);

    /// <summary>Ist die Programmdatei so alt, dass ein neueres SpeakLord vorhanden ist?</summary>
    internal static readonly TimeSpan OldVersionAge = TimeSpan.FromDays(182);

    /// <summary>Grenzen für die Abbruchzeit eines Downloads (Sekunden ohne Daten).</summary>
    internal TimeSpan ReadTimeout { get; set; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Replaceable so the offline switch can be simulated; by default it reads NetworkGuard on
    /// every call.
    /// </summary>
    internal Func<bool> IsOffline { get; set; } = () => NetworkGuard.IsOffline;

    /// <summary>Schalter für Tests: eigene Verbindung, eigener Schlüssel, eigene Pfade.</summary>
    internal UpdateService(StorageService? storage, HttpClient http,
                           System.Security.Cryptography.ECDsa publicKey, Version currentVersion,
                           string manifestUrl, string exePath, string stagingDir)
    {
        _storage = storage;
        _http = http;
        _publicKey = publicKey;
        // Passed through the same Normalize step as InstalledVersion, so version comparisons
        // against parsed manifest versions use matching forms.
        CurrentVersion = UpdateManifest.Normalize(currentVersion);
        _manifestUrl = manifestUrl;
        _exePath = exePath;
        _stagingDir = stagingDir;
    }

    public const string DefaultManifestUrl = "https://downloads.example/speaklord/latest.json";
    /// <summary>
    /// Name of the environment variable that, if set and not blank, replaces DefaultManifestUrl;
    /// see ResolveManifestUrl.
    /// </summary>
    public const string ManifestUrlEnvVar = "SPEAKLORD_UPDATE_URL";
    /// <summary>
    /// Arguments handed to a started program: after an install they carry the previous version,
    /// after a rollback the version that failed.
    /// </summary>
    public const string AfterUpdateArgument = "--after-update";
    public const string UpdateFailedArgument = "--update-failed";

    /// <summary>
    /// If the executable path is unknown, it becomes an empty string, and CanReplaceExecutable then
    /// refuses every download and install.
    /// </summary>
    public UpdateService(StorageService storage)
        : this(storage, CreateHttpClient(), UpdateKeys.CreatePublicKey(),
               InstalledVersion, ResolveManifestUrl(),
               AppPaths.ExecutablePath ?? string.Empty, StagingDirectory) { }

    public Version CurrentVersion { get; }
    public UpdateState State { get; private set; }
    public UpdateFailure Failure { get; private set; }
    public UpdateManifest? Latest { get; private set; }
    public double Progress { get; private set; }
    public string? LastError { get; private set; }
    public DateTime? LastChecked { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Read on every use, so a change in settings takes effect at the next check without restarting
    /// the loop.
    /// </summary>
    private UpdateMode Mode => _storage?.Settings.UpdateMode ?? UpdateMode.Auto;

    /// <summary>Version der laufenden Programmdatei (aus der Assembly).</summary>
    public static Version InstalledVersion
        => UpdateManifest.Normalize(Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0));

    /// <summary>
    /// Holds the .part download, the staged .exe, pending.json and the failed-version marker.
    /// </summary>
    public static string StagingDirectory => Path.Combine(AppPaths.DataDir, "updates");

    /// <summary>Build-Datum aus den Assembly-Metadaten.</summary>
    public static DateTime? BuildDate
    {
        get
        {
            // Reads the assembly metadata entry "BuildDate"; a missing entry or any format other
            // than yyyy-MM-dd gives null.
            var text = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
            return DateTime.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date) ? date : null;
        }
    }

    /// <summary>
    /// Hinweis, wenn die Programmdatei über ein halbes Jahr alt ist.
    /// Nur wenn die automatische Prüfung aus ist – sonst meldet sich die App von selbst.
    /// </summary>
    internal static string? AgeNotice(DateTime? buildDate, DateTime today, bool checksDisabled)
        => checksDisabled && buildDate is { } built && today.Date - built.Date >= OldVersionAge
            ? $"Diese Version stammt vom {built:dd.MM.yyyy} und ist damit über ein halbes Jahr alt. Neuere Versionen "
              + "gibt es auf downloads.example/speaklord – zum Beispiel auf einem anderen Rechner laden und hier installieren."
            : null;

    /// <summary>
    /// A blank or whitespace-only variable counts as unset; otherwise its trimmed value is used.
    /// </summary>
    private static string ResolveManifestUrl()
    {
        string? env = Environment.GetEnvironmentVariable(ManifestUrlEnvVar);
        return string.IsNullOrWhiteSpace(env) ? DefaultManifestUrl : env.Trim();
    }

    /// <summary>Eine HTTP-Verbindung ohne Cookies und ohne Gesamtzeit für die ganze Verbindung –
    /// die Zeitgrenzen setzt jede Anfrage selbst, siehe <see cref="ReadTimeout"/>.</summary>
    private static HttpClient CreateHttpClient()
    {
        // The infinite client timeout leaves limits to per-request tokens: 20 s for the
        // description, ReadTimeout without data for the download.
        var client = new HttpClient(NetworkGuard.CreateHandler(CreateHandler)) { Timeout = Timeout.InfiniteTimeSpan };
        // The user agent carries the installed version.
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"SpeakLord/{InstalledVersion}");
        return client;
    }

    internal static SocketsHttpHandler CreateHandler()
        => new SocketsHttpHandler { UseCookies = false };

    /// <summary>
    /// Every call overwrites LastError, including with null. Failure is kept only for Failed and
    /// reset otherwise. Changed runs on the caller's thread, which may be a background thread.
    /// </summary>
    private void Set(UpdateState state, string? error = null, UpdateFailure failure = UpdateFailure.None)
    {
        State = state;
        LastError = error;
        Failure = state == UpdateState.Failed ? failure : UpdateFailure.None;
        Changed?.Invoke();
    }

    /// <summary>
    /// Removing the failed marker on Ready means a version that was downloaded again (for example
    /// after a manual check) is no longer skipped by the automatic install at startup.
    /// </summary>
    private void SetReady()
    {
        TryDelete(FailedMarker(_stagingDir));
        Set(UpdateState.Ready);
    }

    public string Describe()
    {
        // Read once, because another thread may change State while the text is built.
        var state = State;
        // A Ready update is still reported when offline, because it is installed at the next start
        // without any network access.
        if (state != UpdateState.Ready && IsOffline())
            return $"„Ohne Internet arbeiten“ ist eingeschaltet – SpeakLord sucht nicht nach Updates und bleibt bei Version {CurrentVersion}.";

        // Progress is a fraction, so 0.456 shows as "46 %".
        return state switch
        {
            UpdateState.Checking => "Suche nach Updates…",
            UpdateState.UpToDate => $"SpeakLord ist aktuell (Version {CurrentVersion})."
                + (LastChecked is { } checkedAt ? $" Zuletzt geprüft: {checkedAt:dd.MM.yyyy HH:mm}." : string.Empty),
            UpdateState.Available => "Version " + Latest?.Version + " ist verfügbar.",
            UpdateState.Downloading => $"Lade Version {Latest?.Version}… {Progress * 100:0} %",
            UpdateState.Ready => "Version " + Latest?.Version + " ist heruntergeladen und wird beim nächsten Start installiert.",
            UpdateState.Failed => "Update nicht möglich: " + LastError,
            _ => Mode == UpdateMode.Off ? "Automatische Updates sind ausgeschaltet." : "Noch nicht geprüft.",
        };
    }

    /// <summary>
    /// The loop ends only when _lifetime is cancelled, which exits quietly, or on an unexpected
    /// exception, which is logged; a failed check itself never ends it because CheckAsync catches
    /// its errors.
    /// </summary>
    public void StartBackgroundChecks()
    {
        var ct = _lifetime.Token;
        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(FirstCheckDelay, ct).ConfigureAwait(false);
                while (!ct.IsCancellationRequested)
                {
                    // When updates are off or offline mode is on, the round is skipped but the
                    // loop keeps going, so a later change in settings is picked up.
                    if (Mode != UpdateMode.Off && !IsOffline())
                        await CheckAsync(false, ct).ConfigureAwait(false);
                    await Task.Delay(CheckInterval, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.Warn("Update-Prüfung im Hintergrund beendet.", ex);
            }
        }, ct);
    }

    /// <summary>
    /// manual bypasses the failed-version skip; download forces a download even when the mode would
    /// only report Available.
    /// </summary>
    public async Task CheckAsync(bool manual, CancellationToken ct = default, bool download = false)
    {
        // The offline test runs before the gate is taken, so it never waits on a running download;
        // a Ready state is kept because the staged file stays valid.
        if (IsOffline())
        {
            if (State != UpdateState.Ready)
                Set(UpdateState.Unknown);
            return;
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        // Tracks which stage failed: Check until the description is accepted, Download afterwards,
        // so the catch block reports the right kind.
        var failure = UpdateFailure.Check;
        try
        {
            Set(UpdateState.Checking);
            var manifest = await FetchManifestAsync(ct).ConfigureAwait(false);
            // Set only after a successful fetch, so failed attempts do not change the "last
            // checked" time.
            LastChecked = DateTime.Now;

            var latest = manifest.ParsedVersion;
            // Nothing newer: staged leftovers are removed, while DiscardStagedFiles keeps the
            // failed marker.
            if (latest is null || latest <= CurrentVersion)
            {
                Latest = null;
                CleanStaging();
                Set(UpdateState.UpToDate);
                return;
            }

            // Automatic checks stop at a version that already failed here, for example a marker of
            // 2.1.0 against a manifest announcing 2.1.0. Manual checks continue and may download
            // it again.
            if (!manual && IsFailedVersion(_stagingDir, manifest.Version))
            {
                Latest = manifest;
                Set(UpdateState.Failed, "Version " + manifest.Version + " ließ sich auf diesem Rechner nicht starten.", UpdateFailure.Skipped);
                return;
            }

            Latest = manifest;
            failure = UpdateFailure.Download;
            // A staged file that still verifies and has the same version makes a second download
            // unnecessary.
            var staged = FindStaged(_stagingDir, CurrentVersion, _publicKey);
            if (staged is not null && staged.Manifest.Version == manifest.Version)
            {
                SetReady();
                return;
            }

            // Auto downloads right away; any other mode only reports Available and waits for
            // DownloadAsync or a check with download set.
            if (download || Mode == UpdateMode.Auto)
            {
                await DownloadCoreAsync(manifest, ct).ConfigureAwait(false);
                return;
            }

            Set(UpdateState.Available);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested || _discardRequested)
        {
            // Cancellation counts as no error only when the caller's token or a discard request
            // caused it; any other exception becomes Failed with the stage recorded in failure.
            Set(UpdateState.Unknown);
        }
        catch (Exception ex)
        {
            Log.Warn("Update-Prüfung fehlgeschlagen: " + ex.Message, null);
            Set(UpdateState.Failed, ex.Message, failure);
        }
        finally
        {
            // Always released, including after an early return or an exception.
            _gate.Release();
        }
    }

    private async Task<UpdateManifest> FetchManifestAsync(CancellationToken ct)
    {
        // Checked before any request, so an overridden URL with another scheme is refused
        // outright.
        RequireSafeUrl(new Uri(_manifestUrl));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // 20 s covers the whole request, headers and body together.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            using var response = await _http.GetAsync(_manifestUrl, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"Der Update-Server antwortet mit HTTP {(int)response.StatusCode}.");
            var manifest = UpdateManifest.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
            // Nothing in the description is used before Validate has accepted the signature and
            // its fields.
            Validate(manifest, _publicKey);
            return manifest;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A timeout is reported only when the caller did not cancel; the caller's own
            // cancellation passes through unchanged.
            throw new TimeoutException("Der Update-Server antwortet nicht.");
        }
    }

    internal static void Validate(UpdateManifest manifest, System.Security.Cryptography.ECDsa publicKey)
    {
        // The signature is checked first, so the other fields are only judged once they are known
        // to be signed.
        if (!manifest.VerifySignature(publicKey))
            throw new InvalidOperationException("Die Signatur der Update-Beschreibung ist ungültig – das Update wird nicht verwendet.");
        if (manifest.ParsedVersion is null)
            throw new InvalidOperationException("Die Update-Beschreibung enthält keine gültige Versionsnummer.");
        // For example, 500 KiB or 700 MiB fails here, and 80 MiB passes.
        if (manifest.Size is < MinSize or > MaxSize)
            throw new InvalidOperationException("Die Update-Beschreibung nennt eine unplausible Dateigröße.");
        // Only the length is checked here (64 hex characters for 32 bytes); the value itself is
        // compared against the downloaded file later.
        if (manifest.Sha256.Trim().Length != 64)
            throw new InvalidOperationException("Die Update-Beschreibung enthält keine gültige Prüfsumme.");
    }

    private static void RequireSafeUrl(Uri uri)
    {
        // Plain HTTP is accepted only for loopback addresses, such as a local test server on
        // 127.0.0.1.
        if (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            return;
        throw new InvalidOperationException("Updates werden nur über HTTPS geladen.");
    }

    /// <summary>
    /// Uses Latest from an earlier check and returns false without one. It returns true only when
    /// the state ends as Ready, because DownloadCoreAsync can set Failed without throwing.
    /// </summary>
    public async Task<bool> DownloadAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var manifest = Latest;
            if (manifest is null)
                return false;

            var staged = FindStaged(_stagingDir, CurrentVersion, _publicKey);
            if (staged is not null && staged.Manifest.Version == manifest.Version)
            {
                SetReady();
                return true;
            }

            await DownloadCoreAsync(manifest, ct).ConfigureAwait(false);
            return State == UpdateState.Ready;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested || _discardRequested)
        {
            Set(UpdateState.Unknown);
            return false;
        }
        catch (Exception ex)
        {
            Log.Warn("Update-Download fehlgeschlagen: " + ex.Message, null);
            Set(UpdateState.Failed, ex.Message, UpdateFailure.Download);
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Called only while the gate is held. It sets Ready on success, sets Failed without throwing
    /// when the program folder is not writable, and throws on other errors.
    /// </summary>
    private async Task DownloadCoreAsync(UpdateManifest manifest, CancellationToken ct)
    {
        // Checked before downloading, so a large file is never fetched into a place where it could
        // not be installed.
        if (!CanReplaceExecutable(_exePath, out string reason))
        {
            Set(UpdateState.Failed, reason, UpdateFailure.Download);
            return;
        }

        // A relative Url resolves against the description's own address, and an absolute one
        // replaces it; the scheme is checked again because the result can point to another host.
        var uri = new Uri(new Uri(_manifestUrl), manifest.Url);
        RequireSafeUrl(uri);
        Directory.CreateDirectory(_stagingDir);
        // Removes earlier staged files and pending.json, so at most one version is staged at a
        // time.
        CleanStaging();

        // Data goes to the .part file and is renamed to the final name only after verification, so
        // FindStaged never sees a partial file.
        string target = Path.Combine(_stagingDir, "SpeakLord-" + manifest.Version + ".exe");
        string part = target + ".part";
        Progress = 0;
        Set(UpdateState.Downloading);
        Log.Info($"Lade Update {manifest.Version} ({manifest.Size / (1024.0 * 1024.0):0.0} MB).");

        // download reacts to the caller and to discard; stall also fires on the read timeout. The
        // catch filter below tells the two apart.
        using var download = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(download.Token);
        // Published under the lock so DiscardWhenIdleAsync can cancel it.
        lock (_downloadLock)
            _activeDownload = download;
        try
        {
            try
            {
                // A discard requested before the source was published could not cancel it, so the
                // flag is checked once here.
                if (_discardRequested)
                    download.Cancel();

                // The response headers must also arrive within ReadTimeout.
                stall.CancelAfter(ReadTimeout);
                using (var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException($"Der Download antwortet mit HTTP {(int)response.StatusCode}.");

                    await using (var source = await response.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false))
                    await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                    {
                        var buffer = new byte[65536];
                        long total = 0;
                        double lastReported = 0;
                        while (true)
                        {
                            // The timer is restarted before each read and switched off after it,
                            // so only waiting for data counts and not the disk write. With the
                            // default 60 s, a server that stays silent for a minute ends the
                            // download.
                            stall.CancelAfter(ReadTimeout);
                            int read = await source.ReadAsync(buffer.AsMemory(), stall.Token).ConfigureAwait(false);
                            stall.CancelAfter(Timeout.InfiniteTimeSpan);
                            if (read <= 0)
                                break;

                            total += read;
                            // The download stops as soon as it goes past the signed size, instead
                            // of after the whole body has arrived.
                            if (total > manifest.Size)
                                throw new InvalidOperationException("Der Download ist größer als angekündigt.");

                            // The write uses the download token alone, because the stall timer is
                            // off at this point.
                            await file.WriteAsync(buffer.AsMemory(0, read), download.Token).ConfigureAwait(false);
                            Progress = (double)total / manifest.Size;
                            // Changed is raised about every 2 %; for a 100 MB file that is roughly
                            // every 2 MB.
                            if (Progress - lastReported >= 0.02)
                            {
                                lastReported = Progress;
                                Changed?.Invoke();
                            }
                        }
                    }
                }

                // The length check catches a body that ended early, and the hash is compared in
                // lowercase against the trimmed signed value.
                if (new FileInfo(part).Length != manifest.Size
                    || UpdateManifest.HashFile(part) != manifest.Sha256.Trim().ToLowerInvariant())
                    throw new InvalidOperationException("Die heruntergeladene Datei stimmt nicht mit der signierten Prüfsumme überein.");

                // A discard that came during hashing still stops the file before it appears under
                // its final name.
                download.Token.ThrowIfCancellationRequested();
                File.Move(part, target, true);
                // pending.json is written last; FindStaged needs both files, so an interruption
                // before this step leaves no usable stage.
                File.WriteAllText(Path.Combine(_stagingDir, "pending.json"), manifest.ToJson());
                Progress = 1;
                Log.Info("Update " + manifest.Version + " heruntergeladen und geprüft.");
                SetReady();
            }
            catch (OperationCanceledException) when (stall.IsCancellationRequested && !download.IsCancellationRequested)
            {
                // Only the stall source fired, so the server went silent; the partial file is
                // removed and a readable timeout is thrown.
                TryDelete(part);
                throw new TimeoutException($"Der Update-Server hat {ReadTimeout.TotalSeconds:0} Sekunden lang keine Daten geliefert – der Download wurde abgebrochen.");
            }
            catch
            {
                // Any other error, including cancellation, removes the partial file and passes the
                // exception on to the caller's catch.
                TryDelete(part);
                throw;
            }
        }
        finally
        {
            lock (_downloadLock)
                _activeDownload = null;
        }
    }

    /// <summary>
    /// Writability is tested by actually creating and deleting a temporary file with a random name
    /// next to the program file.
    /// </summary>
    internal static bool CanReplaceExecutable(string exePath, out string reason)
    {
        reason = string.Empty;
        try
        {
            string? dir = Path.GetDirectoryName(exePath);
            // An empty path (unknown location) or a missing program file is refused before the
            // probe.
            if (string.IsNullOrEmpty(dir) || !File.Exists(exePath))
            {
                reason = "Der Speicherort der Programmdatei ist unbekannt.";
                return false;
            }

            string probe = Path.Combine(dir, $".speaklord-update-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Only access and I/O errors are turned into this message; other exceptions propagate
            // to the caller.
            reason = "Der Programmordner ist schreibgeschützt. Verschiebe SpeakLord in einen Ordner, in dem du schreiben darfst (z. B. Dokumente), oder lade die neue Version selbst von downloads.example/speaklord.";
            return false;
        }
    }

    /// <summary>
    /// Everything is checked again from disk on each call: signature, a newer version, size and a
    /// full hash. Any exception is logged and gives null.
    /// </summary>
    internal static StagedUpdate? FindStaged(string stagingDir, Version currentVersion, System.Security.Cryptography.ECDsa publicKey)
    {
        try
        {
            string pending = Path.Combine(stagingDir, "pending.json");
            if (!File.Exists(pending))
                return null;

            var manifest = UpdateManifest.Parse(File.ReadAllText(pending));
            Validate(manifest, publicKey);
            var version = manifest.ParsedVersion;
            // A staged version not newer than the running one is ignored, for example the file
            // that remains after it was already installed.
            if (version is null || version <= currentVersion)
                return null;

            string file = Path.Combine(stagingDir, "SpeakLord-" + manifest.Version + ".exe");
            if (!File.Exists(file) || new FileInfo(file).Length != manifest.Size)
                return null;
            if (UpdateManifest.HashFile(file) != manifest.Sha256.Trim().ToLowerInvariant())
                return null;

            return new StagedUpdate(manifest, file);
        }
        catch (Exception ex)
        {
            Log.Warn("Bereitliegendes Update ist unbrauchbar und wird ignoriert: " + ex.Message, null);
            return null;
        }
    }

    /// <summary>
    /// Uses StartAndWatch and a non-automatic install, so a failed-version marker does not block an
    /// install the user asked for.
    /// </summary>
    public bool InstallStaged(out string reason)
    {
        bool installed = InstallStaged(_exePath, _stagingDir, CurrentVersion, _publicKey, StartAndWatch, false, out string? error, out _);
        reason = error ?? string.Empty;
        return installed;
    }

    /// <summary>
    /// Returns early without pending.json, so no key is created on a normal start. The original
    /// arguments follow the after-update pair, for example "--after-update 1.2.0" plus what the
    /// user passed.
    /// </summary>
    public static bool InstallStagedAtStartup(string originalArguments, out string? failedVersion)
    {
        failedVersion = null;
        string? exePath = AppPaths.ExecutablePath;
        if (string.IsNullOrEmpty(exePath))
            return false;
        if (!File.Exists(Path.Combine(StagingDirectory, "pending.json")))
            return false;

        using var publicKey = UpdateKeys.CreatePublicKey();
        return InstallStaged(exePath, StagingDirectory, InstalledVersion, publicKey,
            (path, arguments) => StartAndWatch(path, (arguments + " " + originalArguments).Trim()),
            true, out _, out failedVersion);
    }

    /// <summary>
    /// The failed process may still hold the .failed file, so deletion is tried up to 20 times, 250
    /// ms apart (about 5 s).
    /// </summary>
    public static void DiscardFailedExecutable()
    {
        string? exePath = AppPaths.ExecutablePath;
        if (string.IsNullOrEmpty(exePath))
            return;

        for (int attempt = 0; attempt < 20 && File.Exists(exePath + ".failed"); attempt++)
        {
            if (TryDelete(exePath + ".failed"))
                break;
            Thread.Sleep(250);
        }
    }

    internal static bool InstallStaged(string exePath, string stagingDir, Version currentVersion,
                                       System.Security.Cryptography.ECDsa publicKey, Func<string, string, bool> start)
        => InstallStaged(exePath, stagingDir, currentVersion, publicKey, start, false, out _, out _);

    /// <summary>
    /// Returns true only when the new file is in place and its process stayed alive. Every false
    /// result leaves the previous program file at exePath and sets error.
    /// </summary>
    internal static bool InstallStaged(string exePath, string stagingDir, Version currentVersion,
                                       System.Security.Cryptography.ECDsa publicKey, Func<string, string, bool> start,
                                       bool automatic, out string? error, out string? failedVersion)
    {
        error = null;
        failedVersion = null;

        var staged = FindStaged(stagingDir, currentVersion, publicKey);
        if (staged is null)
        {
            error = "Das heruntergeladene Update ist nicht mehr vorhanden oder beschädigt. Bitte in den Einstellungen erneut nach Updates suchen.";
            return false;
        }

        // Only the startup path skips a version marked as failed, and it discards the staged files
        // so it does not try again on every start.
        if (automatic && IsFailedVersion(stagingDir, staged.Manifest.Version))
        {
            Log.Info("Update " + staged.Manifest.Version + " wird übersprungen – es ließ sich hier schon einmal nicht starten.");
            DiscardStagedFiles(stagingDir);
            error = "Version " + staged.Manifest.Version + " ließ sich auf diesem Rechner nicht starten.";
            return false;
        }

        if (!CanReplaceExecutable(exePath, out string reason))
        {
            Log.Warn("Update kann nicht installiert werden: " + reason, null);
            error = reason;
            return false;
        }

        // The copy is hashed again, because only the bytes at .new are what will be installed.
        string newPath = exePath + ".new";
        try
        {
            TryDelete(newPath);
            File.Copy(staged.FilePath, newPath, true);
            if (new FileInfo(newPath).Length != staged.Manifest.Size
                || UpdateManifest.HashFile(newPath) != staged.Manifest.Sha256.Trim().ToLowerInvariant())
                throw new InvalidDataException("Die Kopie des Updates stimmt nicht mit der signierten Prüfsumme überein.");
        }
        catch (Exception ex)
        {
            Log.Warn("Update: Die neue Programmdatei ließ sich nicht bereitlegen.", ex);
            TryDelete(newPath);
            error = "Die neue Programmdatei ließ sich nicht bereitlegen. Bitte später erneut versuchen.";
            return false;
        }

        // If the rename fails, only .new is removed and the running file stays untouched.
        string oldPath = exePath + ".old";
        try
        {
            TryDelete(oldPath);
            File.Move(exePath, oldPath);
        }
        catch (Exception ex)
        {
            Log.Warn("Update: Die laufende Programmdatei ließ sich nicht umbenennen.", ex);
            TryDelete(newPath);
            error = "Die laufende Programmdatei ließ sich nicht umbenennen.";
            return false;
        }

        try
        {
            // No overwrite is needed, because the move above has just freed exePath.
            File.Move(newPath, exePath, false);
            // The new process gets the previous version, for example "--after-update 1.4.0"; start
            // returns false when the process could not start or exited within the watch time.
            if (!start(exePath, $"{AfterUpdateArgument} {currentVersion}"))
                throw new InvalidOperationException("Die neue Version ließ sich nicht starten.");
            Log.Info("Update auf " + staged.Manifest.Version + " installiert – neue Version gestartet.");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Update fehlgeschlagen – die bisherige Version bleibt erhalten.", ex);
            // Restore, then mark the version as failed and drop the staged files; the marker
            // survives the cleanup so automatic installs skip this version.
            RestorePrevious(oldPath, exePath);
            TryDelete(newPath);
            WriteFailedVersion(stagingDir, staged.Manifest.Version);
            DiscardStagedFiles(stagingDir);
            failedVersion = staged.Manifest.Version;
            error = "Version " + staged.Manifest.Version + " ließ sich auf diesem Rechner nicht starten.";
            return false;
        }
    }

    /// <summary>
    /// Puts the previous program file back after the new one failed to start; the new file is
    /// parked as <c>.failed</c>. The new process may still hold its file, so this retries.
    /// </summary>
    private static void RestorePrevious(string oldPath, string exePath)
    {
        // Up to 20 attempts, 250 ms apart, while the exiting new process may still hold its file.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                // The new file is parked as .failed, overwriting an older one, so the original
                // name is free for .old.
                if (File.Exists(exePath))
                    File.Move(exePath, exePath + ".failed", true);
                File.Move(oldPath, exePath);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // After the last attempt the error is logged and the files are left as they are.
                if (attempt == 19)
                {
                    Log.Error("Die bisherige Programmdatei ließ sich nicht zurückholen.", ex);
                    return;
                }
                Thread.Sleep(250);
            }
        }
    }

    public static void CompleteUpdate(string? installedExePath = null)
        => CompleteUpdate(installedExePath ?? AppPaths.ExecutablePath ?? string.Empty, StagingDirectory);

    internal static void CompleteUpdate(string exePath, string stagingDir)
    {
        // The previous process may still be exiting, so .old is retried up to 20 times before
        // giving up quietly.
        for (int attempt = 0; attempt < 20 && File.Exists(exePath + ".old"); attempt++)
        {
            if (TryDelete(exePath + ".old"))
                break;
            Thread.Sleep(250);
        }

        TryDelete(exePath + ".failed");
        TryDelete(exePath + ".new");
        try
        {
            // This removes the whole folder, including the failed marker, once the new version
            // runs.
            if (Directory.Exists(stagingDir))
                Directory.Delete(stagingDir, true);
        }
        catch (Exception ex)
        {
            Log.Warn("Update-Reste konnten nicht entfernt werden.", ex);
        }
    }

    /// <summary>
    /// The running version is the one recorded as failed.
    /// </summary>
    public static bool RollBack(string? exePath = null, string? stagingDir = null)
        => RollBack(exePath ?? AppPaths.ExecutablePath ?? string.Empty, stagingDir ?? StagingDirectory,
                    InstalledVersion.ToString(), StartProcess);

    internal static bool RollBack(string exePath, string stagingDir, string failedVersion, Func<string, string, bool> start)
    {
        string oldPath = exePath + ".old";
        // Without a .old file there is nothing to go back to, and nothing is changed.
        if (!File.Exists(oldPath))
            return false;

        try
        {
            string failedPath = exePath + ".failed";
            TryDelete(failedPath);
            // The current file is parked as .failed and .old takes its place. The marker and the
            // cleanup keep the failed version from being installed again automatically, then the
            // old version starts with --update-failed and the version.
            File.Move(exePath, failedPath);
            File.Move(oldPath, exePath);
            WriteFailedVersion(stagingDir, failedVersion);
            DiscardStagedFiles(stagingDir);
            return start(exePath, $"{UpdateFailedArgument} {failedVersion}");
        }
        catch (Exception ex)
        {
            Log.Error("Zurückrollen auf die vorherige Version ist fehlgeschlagen.", ex);
            return false;
        }
    }

    private static bool StartProcess(string exePath, string arguments)
    {
        // Starts without watching, so it reports only whether a process was created.
        var info = new ProcessStartInfo(exePath, arguments) { UseShellExecute = false };
        using var process = Process.Start(info);
        return process != null;
    }

    private static bool StartAndWatch(string exePath, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(exePath, arguments) { UseShellExecute = false });
        // A process counts as started only if it is still running after EarlyExitWatch.
        return process != null && StaysAlive(process.WaitForExit, () => process.ExitCode, EarlyExitWatch);
    }

    internal static bool StaysAlive(Func<TimeSpan, bool> waitForExit, Func<int> exitCode, TimeSpan watch)
    {
        // waitForExit returns false when the process is still running after the watch time, which
        // counts as success; an exit within it is logged with its exit code.
        if (!waitForExit(watch))
            return true;
        Log.Warn($"Die neue Version hat sich gleich nach dem Start wieder beendet (Code {exitCode()}).", null);
        return false;
    }

    private static string FailedMarker(string stagingDir) => Path.Combine(stagingDir, "failed-version.txt");

    /// <summary>
    /// Compares parsed versions when both sides parse; otherwise it falls back to comparing the
    /// trimmed strings exactly.
    /// </summary>
    internal static bool IsFailedVersion(string stagingDir, string version)
    {
        string? failed = ReadFailedVersion(stagingDir);
        if (string.IsNullOrEmpty(failed))
            return false;

        var failedVersion = UpdateManifest.TryParseVersion(failed);
        var candidate = UpdateManifest.TryParseVersion(version);
        if (failedVersion is null || candidate is null)
            return failed == version.Trim();
        return failedVersion == candidate;
    }

    /// <summary>
    /// Any read error gives null, which counts as no failed version.
    /// </summary>
    internal static string? ReadFailedVersion(string stagingDir)
    {
        try
        {
            string marker = FailedMarker(stagingDir);
            return File.Exists(marker) ? File.ReadAllText(marker).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Errors are only logged; a lost marker means the version may be tried again.
    /// </summary>
    private static void WriteFailedVersion(string stagingDir, string version)
    {
        try
        {
            Directory.CreateDirectory(stagingDir);
            File.WriteAllText(FailedMarker(stagingDir), version);
        }
        catch (Exception ex)
        {
            Log.Warn("Fehlgeschlagene Update-Version konnte nicht vermerkt werden.", ex);
        }
    }

    private void CleanStaging() => DiscardStagedFiles(_stagingDir);

    /// <summary>
    /// Deletes only top-level files and always keeps the failed marker; errors are logged, not
    /// thrown.
    /// </summary>
    private static void DiscardStagedFiles(string stagingDir)
    {
        try
        {
            if (!Directory.Exists(stagingDir))
                return;
            foreach (string file in Directory.EnumerateFiles(stagingDir))
            {
                if (file != FailedMarker(stagingDir))
                    TryDelete(file);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Update-Ordner konnte nicht aufgeräumt werden.", ex);
        }
    }

    /// <summary>
    /// Fire-and-forget: the caller does not wait for a download that may still be stopping.
    /// </summary>
    public void DiscardStaged() => _ = DiscardStagedAsync();

    /// <summary>
    /// If the gate is free, the discard runs at once on the caller's thread; otherwise a flag is
    /// set and a background task waits for the gate.
    /// </summary>
    internal Task DiscardStagedAsync()
    {
        if (_gate.Wait(0))
        {
            try
            {
                DiscardCore();
            }
            finally
            {
                _gate.Release();
            }
            return Task.CompletedTask;
        }

        // Set before the task starts, so a download that is just beginning sees it at its own
        // start and the catch filters treat the cancellation as Unknown.
        _discardRequested = true;
        var ct = _lifetime.Token;
        return Task.Run(() => DiscardWhenIdleAsync(ct));
    }

    /// <summary>
    /// Cancels a running download, waits until the check or download holding the gate is over,
    /// then discards, unless a new download cleared the request meanwhile.
    /// </summary>
    private async Task DiscardWhenIdleAsync(CancellationToken ct)
    {
        // _activeDownload is cleared under the lock before its source is disposed.
        lock (_downloadLock)
            _activeDownload?.Cancel();
        try
        {
            // Waits until the check or download that holds the gate has finished.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
            // The service was disposed; nothing is left to discard for.
            return;
        }
        try
        {
            // An immediate discard that ran meanwhile has already reset the flag, so the cleanup
            // does not run twice.
            if (_discardRequested)
                DiscardCore();
        }
        finally
        {
            _gate.Release();
        }
    }

    private void DiscardCore()
    {
        // Cleared first, so a discard still waiting finds nothing left to do.
        _discardRequested = false;
        CleanStaging();
        // Only Available and Ready go back to Unknown; Failed, UpToDate and other states stay as
        // they are.
        if (State is UpdateState.Available or UpdateState.Ready)
            Set(UpdateState.Unknown);
    }

    /// <summary>
    /// A file that does not exist counts as deleted; only a failed delete returns false.
    /// </summary>
    private static bool TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// _lifetime is cancelled first so the background loop and waiting discards stop; a discard
    /// that hits the disposed gate ends through its catch.
    /// </summary>
    public void Dispose()
    {
        _lifetime.Cancel();
        _lifetime.Dispose();
        _http.Dispose();
        _publicKey.Dispose();
        _gate.Dispose();
    }
}
