/*
 * Handle to a local server process, giving its exit state, recent output, Kill and disposal.
 */
namespace SpeakLord.Services;

public interface ILocalServerProcess : IDisposable
{
    bool HasExited { get; }

    int? ExitCode { get; }

    string RecentOutput { get; }

    void Kill();
}
