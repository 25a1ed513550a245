using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using SpeakLord.Models;
using SpeakLord.Speakers;

namespace SpeakLord.Services;

/// <summary>Thrown for transport / HTTP / configuration failures of the cloud APIs.</summary>
public sealed class ApiException : Exception
{
    /// <summary>
    /// Status code and response body are optional; when left out, both properties stay null.
    /// </summary>
    public ApiException(string message, int? statusCode = null, string? responseBody = null,
        Exception? inner = null) : base(message, inner)
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }

    public int? StatusCode { get; }
    public string? ResponseBody { get; }

    /// <summary>
    /// Short hint for the user when the configured model is priced above the
    /// provider's built-in fallback; rendered pink in the result view.
    /// </summary>
    public string? PricierFallbackHint { get; init; }
}

/// <summary>
/// StatusCode is nullable, so a result can carry a message with no HTTP status.
/// </summary>
public sealed record ConnectionTestResult(bool Success, int? StatusCode, string Message);

/// <summary>
/// Result of a timestamped transcription: the full text plus its timed segments (null: none).
/// </summary>
public sealed record TimedTranscription(string Text, List<TimedText>? Items);
