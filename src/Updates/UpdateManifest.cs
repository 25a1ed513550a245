using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SpeakLord.Updates;

/// <summary>
/// The update server's description of the newest version (<c>latest.json</c>):
/// <c>{"version", "url", "size", "sha256", "notes", "signature"}</c>. The signature is ECDSA
/// P-256/SHA-256 (IEEE P1363, base64) over the UTF-8 of <see cref="SignedText"/>, so it covers
/// every trusted field and survives the round trip through <see cref="ToJson"/>.
/// </summary>
public sealed class UpdateManifest
{
    public string Version { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public long Size { get; init; }
    public string Sha256 { get; init; } = string.Empty;
    public string? Notes { get; init; }
    public string Signature { get; init; } = string.Empty;

    /// <summary>The version with three components, or null when it is not a version.</summary>
    public Version? ParsedVersion => TryParseVersion(Version);

    public string SignedText => string.Join("\n", Version, Url, Size.ToString(CultureInfo.InvariantCulture), Sha256, Notes ?? string.Empty);

    /// <summary>Throws on anything that is not a manifest.</summary>
    public static UpdateManifest Parse(string json)
    {
        var node = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("Die Update-Beschreibung ist kein JSON-Objekt.");
        string Text(string name) => node[name]?.GetValue<string>() ?? throw new FormatException($"Feld „{name}“ fehlt.");
        return new UpdateManifest
        {
            Version = Text("version"),
            Url = Text("url"),
            Size = node["size"]?.GetValue<long>() ?? throw new FormatException("Feld „size“ fehlt."),
            Sha256 = Text("sha256"),
            Notes = node["notes"]?.GetValue<string>(),
            Signature = Text("signature"),
        };
    }

    public string ToJson() => new JsonObject
    {
        ["version"] = Version,
        ["url"] = Url,
        ["size"] = Size,
        ["sha256"] = Sha256,
        ["notes"] = Notes,
        ["signature"] = Signature,
    }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    public bool VerifySignature(ECDsa publicKey)
    {
        try
        {
            return publicKey.VerifyData(Encoding.UTF8.GetBytes(SignedText), Convert.FromBase64String(Signature), HashAlgorithmName.SHA256);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Exactly three components: Major.Minor.Build (a missing build counts as 0).</summary>
    public static Version Normalize(Version version) => new(version.Major, version.Minor, Math.Max(version.Build, 0));

    public static Version? TryParseVersion(string? text)
        => System.Version.TryParse(text?.Trim().TrimStart('v', 'V'), out var version) ? Normalize(version) : null;

    /// <summary>SHA-256 of the file as lower-case hex.</summary>
    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}

/// <summary>A downloaded, verified update waiting in the staging folder.</summary>
public sealed record StagedUpdate(UpdateManifest Manifest, string FilePath);
