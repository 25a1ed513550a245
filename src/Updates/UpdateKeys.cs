using System.Security.Cryptography;

namespace SpeakLord.Updates;

/// <summary>
/// The public key update manifests are signed for (ECDSA P-256, SHA-256). The private key is
/// kept by the release process, never in the repository.
/// </summary>
public static class UpdateKeys
{
    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBwHzwcA7BQ3CFalKF7RG5JlN3Fi+
        DaiAX39XGphBRcXPBEDhcmv1k9C/RaDZxJpPdl5JGpLulqcKHeJDTz+L7w==
        -----END PUBLIC KEY-----
        """;

    /// <summary>A new instance on each call; the caller disposes it.</summary>
    public static ECDsa CreatePublicKey()
    {
        var key = ECDsa.Create();
        key.ImportFromPem(PublicKeyPem);
        return key;
    }
}
