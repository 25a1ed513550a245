/*
 * Keeps the app settings and the list of voice modes as two JSON files in one data folder. Both
 * are read once when the service is built and rewritten whole on each save. The constructor loads
 * the settings first and decrypts the stored API keys, so callers work with plain keys, and
 * SaveSettings encrypts them again before writing. A missing file quietly yields defaults and an
 * unreadable one throws. A file that fails to parse is moved aside and replaced by defaults, and a
 * warning is collected in LoadWarning. Both saves share one lock and raise their change event
 * after releasing it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SpeakLord.Infrastructure;
using SpeakLord.Models;

namespace SpeakLord.Services;

/// <summary>
/// Settings (<c>settings.json</c>) and voice modes (<c>modes.json</c>) in the data folder, loaded
/// at construction and written atomically. API keys are stored only encrypted for the current
/// Windows user.
/// </summary>
public sealed class StorageService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _settingsPath;
    private readonly string _modesPath;
    /// <summary>
    /// Serializes the two saves, so key encryption and file writes from concurrent callers do not
    /// interleave.
    /// </summary>
    private readonly object _gate = new();

    public StorageService() : this(AppPaths.DataDir) { }

    internal StorageService(string dataDir)
    {
        // Created up front so that later writes have a folder to go into; an existing folder is
        // left as it is.
        Directory.CreateDirectory(dataDir);
        _settingsPath = Path.Combine(dataDir, "settings.json");
        _modesPath = Path.Combine(dataDir, "modes.json");

        var settings = Load<AppSettings>(_settingsPath, "Die Einstellungen");
        SettingsWereReset = settings.Reset;
        Settings = settings.Value ?? new AppSettings();
        // Must follow the assignment of Settings, because it reads the encrypted fields of the
        // loaded object and fills in the plain ones.
        DecryptKeys();

        var modes = Load<List<VoiceMode>>(_modesPath, "Die Modi");
        // An empty list in the file counts like a missing one. This keeps Modes non-empty, so
        // GetActiveMode can always fall back to Modes[0].
        Modes = modes.Value is { Count: > 0 } list ? list : VoiceMode.Defaults();
    }

    public AppSettings Settings { get; }

    /// <summary>Ordered and never empty.</summary>
    public List<VoiceMode> Modes { get; }

    /// <summary>A text for the user when loading had to reset or drop something, else null.</summary>
    public string? LoadWarning { get; private set; }

    /// <summary>True when the settings file was damaged and the defaults took its place.</summary>
    public bool SettingsWereReset { get; }

    public event Action? SettingsChanged;
    public event Action? ModesChanged;

    /// <summary>The export folder setting, else the default folder.</summary>
    public string ExportDirectory =>
        string.IsNullOrWhiteSpace(Settings.ExportDirectory) ? AppPaths.DefaultExportDir : Settings.ExportDirectory;

    public VoiceMode? FindMode(string? id) => id is null ? null : Modes.FirstOrDefault(m => m.Id == id);

    /// <summary>
    /// A null or unknown last mode id, such as that of a deleted mode, falls back to the first
    /// mode.
    /// </summary>
    public VoiceMode GetActiveMode() => FindMode(Settings.LastModeId) ?? Modes[0];

    public void SetLastMode(string id)
    {
        Settings.LastModeId = id;
        SaveSettings();
    }

    public void SaveSettings()
    {
        lock (_gate)
        {
            // Recomputed from the plain keys on every save, so an emptied key also clears its
            // encrypted copy.
            Settings.Stt.ApiKeyEncrypted = Encrypt(Settings.Stt.ApiKey);
            Settings.Llm.ApiKeyEncrypted = Encrypt(Settings.Llm.ApiKey);
            // Blank provider keys are dropped here, so they leave the file instead of being stored
            // as empty entries.
            Settings.ProviderKeysEncrypted = Settings.ProviderKeys
                .Where(p => !string.IsNullOrWhiteSpace(p.Value))
                .ToDictionary(p => p.Key, p => Encrypt(p.Value));
            Write(_settingsPath, JsonSerializer.Serialize(Settings, Json), "Die Einstellungen");
        }
        // Raised after the lock is released, so handlers run without holding _gate.
        SettingsChanged?.Invoke();
    }

    public void SaveModes()
    {
        lock (_gate)
            Write(_modesPath, JsonSerializer.Serialize(Modes, Json), "Die Modi");
        ModesChanged?.Invoke();
    }

    /// <summary>Files a non-blank key under its provider; a blank one leaves the stored key alone.</summary>
    public static void RememberKey(AppSettings s, string providerId, string key)
    {
        // Stored trimmed; it is encrypted only at the next SaveSettings.
        if (!string.IsNullOrWhiteSpace(key)) s.ProviderKeys[providerId] = key.Trim();
    }

    /// <summary>A missing file gives null; a damaged one is set aside and gives null with a warning.</summary>
    private (T? Value, bool Reset) Load<T>(string path, string what) where T : class
    {
        string text;
        try
        {
            // A missing file is not an error: the caller gets null, uses its defaults, and no
            // warning is added.
            if (!File.Exists(path)) return (null, false);
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read failure is not treated as damage. The file stays in place and the exception
            // reaches whoever constructs the service.
            throw new SettingsFileUnavailableException($"{what} ({path}) konnten nicht gelesen werden: {ex.Message}", ex);
        }
        try
        {
            // A file that parses to null, such as the JSON literal null, is handled like a damaged
            // one.
            return (JsonSerializer.Deserialize<T>(text, Json) ?? throw new JsonException("leer"), false);
        }
        catch (JsonException ex)
        {
            // The timestamp keeps earlier backups apart; two resets within the same second reuse
            // one name, which the overwrite flag allows.
            var backup = $"{path}.{DateTime.Now:yyyyMMdd-HHmmss}.defekt";
            // The load goes on with defaults even when the damaged file cannot be moved aside.
            try { File.Move(path, backup, overwrite: true); } catch (IOException) { }
            Log.Warn($"{what} waren beschädigt und wurden zurückgesetzt (Sicherung: {backup}).", ex);
            AddWarning($"{what} waren beschädigt und wurden auf die Standardwerte zurückgesetzt. Die alte Datei liegt als {Path.GetFileName(backup)} im Datenordner.");
            return (null, true);
        }
    }

    private static void Write(string path, string json, string what)
    {
        try
        {
            FileOps.WriteAllTextAtomic(path, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SettingsFileUnavailableException($"{what} ({path}) konnten nicht gespeichert werden: {ex.Message}", ex);
        }
    }

    private void DecryptKeys()
    {
        var failed = false;
        // A key that fails to decrypt becomes empty and sets failed, so a single warning covers
        // all keys instead of one per key.
        string Decrypt(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted)) return string.Empty;
            try { return Unprotect(encrypted); }
            catch (Exception ex) when (ex is CryptographicException or FormatException or PlatformNotSupportedException)
            {
                failed = true;
                return string.Empty;
            }
        }

        Settings.Stt.ApiKey = Decrypt(Settings.Stt.ApiKeyEncrypted);
        Settings.Llm.ApiKey = Decrypt(Settings.Llm.ApiKeyEncrypted);
        // Rebuilt with case-insensitive provider ids whatever the deserializer produced, and it
        // holds only keys that decrypted to non-empty text.
        Settings.ProviderKeys = new(StringComparer.OrdinalIgnoreCase);
        foreach (var (provider, encrypted) in Settings.ProviderKeysEncrypted)
        {
            var key = Decrypt(encrypted);
            if (key.Length > 0) Settings.ProviderKeys[provider] = key;
        }
        if (failed)
            AddWarning("Die gespeicherten API-Keys ließen sich nicht entschlüsseln (anderer Benutzer oder anderer PC) und müssen neu eingetragen werden.");
    }

    /// <summary>
    /// Warnings from both loads and from decryption are joined with a space in the order they
    /// occur.
    /// </summary>
    private void AddWarning(string text) => LoadWarning = LoadWarning is null ? text : LoadWarning + " " + text;

    private static string Encrypt(string plain) => string.IsNullOrEmpty(plain) ? string.Empty : Protect(plain);

    // Kept apart, so the key store is touched only when there is a key.
    private static string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    private static string Unprotect(string encrypted) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser));
}
