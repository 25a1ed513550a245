/*
 * Seven update states, from Unknown and Checking through Ready or Failed.
 */
namespace SpeakLord.Updates;

public enum UpdateState
{
    Unknown,

    Checking,

    UpToDate,

    Available,

    Downloading,

    Ready,

    Failed,
}
