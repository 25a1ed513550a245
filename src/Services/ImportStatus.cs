/*
 * Four results of an import: completed, rejected, cancelled or failed.
 */
namespace SpeakLord.Services;

public enum ImportStatus
{
    Completed,

    Rejected,

    Cancelled,

    Failed,
}
