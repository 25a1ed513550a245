/*
 * Pairs an import status with an optional message and a record id, which defaults to zero.
 */
namespace SpeakLord.Services
{
    public sealed record ImportResult(ImportStatus Status, string? Message = null, long RecordId = 0);
}
