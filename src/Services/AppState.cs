/*
 * Four application states: Idle, Recording, Processing and Error.
 */
namespace SpeakLord.Services;

public enum AppState
{
    Idle,

    Recording,

    Processing,

    Error,
}
