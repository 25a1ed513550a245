namespace SpeakLord.Models;

/// <summary>Status einer gespeicherten Sitzung.</summary>
public static class SessionStatus
{
    /// <summary>
    /// Values are lowercase strings and must match exactly when compared.
    /// </summary>
    public const string Ok = "ok";
    public const string Failed = "failed";
}
