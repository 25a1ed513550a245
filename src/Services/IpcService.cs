using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using SpeakLord.Infrastructure;

namespace SpeakLord.Services;

/// <summary>
/// Hands a command from a second start to the running instance: a named pipe per user and
/// session (like the mutex <c>Local\SpeakLord.App</c>), one connection per command, the whole
/// command as UTF-8 text (an <c>import|&lt;path&gt;</c> included).
/// </summary>
public sealed class IpcService : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;
    private bool _disposed;

    /// <summary>Raised on a pool thread for every command received.</summary>
    public event Action<string>? CommandReceived;

    /// <summary>The user and session are part of the name, so each desktop session has its own channel.</summary>
    internal static string PipeName
    {
        get
        {
            using var process = Process.GetCurrentProcess();
            return $"SpeakLord.App.{Environment.UserName}.{process.SessionId}";
        }
    }

    public void StartServer() => _loop = Task.Run(ServeAsync);

    private async Task ServeAsync()
    {
        var ct = _stop.Token;
        NamedPipeServerStream? server = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    server ??= CreateServer();
                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    await using NamedPipeServerStream connected = server;
                    // The next instance listens before this one closes, so a command sent meanwhile waits for it.
                    server = null;
                    server = CreateServer();

                    // The sender writes the command and closes its end, so the text ends at the end of the stream.
                    using var reader = new StreamReader(connected, new UTF8Encoding(false));
                    string command = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
                    if (command.Length > 0)
                    {
                        CommandReceived?.Invoke(command);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Log.Warn("Befehl einer zweiten Instanz konnte nicht empfangen werden.", ex);
                    server?.Dispose();
                    server = null;
                    // A pipe that cannot be created (e.g. held by another process) would fail again at once.
                    try { await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                }
            }
        }
        finally
        {
            server?.Dispose();
        }
    }

    private static NamedPipeServerStream CreateServer()
        => new(PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    /// <summary>Sends one command to the running instance; false when none answered within <paramref name="timeoutMs"/>.</summary>
    public static bool Send(string command, int timeoutMs)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(timeoutMs);
            byte[] data = new UTF8Encoding(false).GetBytes(command);
            client.Write(data, 0, data.Length);
            client.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            Log.Warn("Befehl an die laufende Instanz ließ sich nicht senden.", ex);
            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Not disposed: the server loop may still be reading the token. The wait is short, as
        // the loop ends on cancellation and closes the pipe, so no later start reaches this one.
        _stop.Cancel();
        _loop?.Wait(TimeSpan.FromSeconds(2));
    }
}
