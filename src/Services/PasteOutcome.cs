/*
 * Paste result: pasted, placed on the clipboard only, or failed.
 */
namespace SpeakLord.Services;

public enum PasteOutcome
{
    Pasted,

    ClipboardOnly,

    Failed,
}
