using System.IO;

namespace SpeakLord.Infrastructure;

/// <summary>
/// Offline mode: while it is on, no connection leaves this PC; only services on this PC
/// (loopback) are allowed. It is on when the setting says so or an <c>offline.flag</c> lies
/// beside the EXE; the setting is read on every request.
/// </summary>
public static class NetworkGuard
{
    private static Func<bool> _offlineSetting = () => false;

    public static void Configure(Func<bool> offlineSetting) => _offlineSetting = offlineSetting;

    public static bool ForcedByFile => File.Exists(Path.Combine(AppPaths.ExeDirectory, "offline.flag"));

    public static bool IsOffline => ForcedByFile || _offlineSetting();

    /// <summary>True only for an absolute URL whose host is this PC.</summary>
    public static bool IsLocal(string? baseUrl)
        => Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && uri.IsLoopback;

    /// <summary>Wraps a handler so that offline mode blocks every request that leaves this PC.</summary>
    public static HttpMessageHandler CreateHandler(Func<HttpMessageHandler> inner) => new GuardHandler(inner());

    private sealed class GuardHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Thrown here rather than while connecting, so that callers get it unwrapped.
            if (IsOffline && !IsLocal(request.RequestUri?.ToString()))
                throw new NetworkBlockedException(
                    $"Offline-Modus: Verbindung zu {request.RequestUri?.Host} blockiert – erlaubt sind nur KI-Dienste auf diesem PC.");
            return base.SendAsync(request, ct);
        }
    }
}

/// <summary>A request that offline mode did not let leave this PC.</summary>
public sealed class NetworkBlockedException(string message) : Exception(message);
