/*
 * Kinds of update failure, with None meaning no failure.
 */
namespace SpeakLord.Updates;

public enum UpdateFailure
{
    None,

    Check,

    Skipped,

    Download,
}
