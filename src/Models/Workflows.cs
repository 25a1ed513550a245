/*
 * Constant string IDs for the three known workflows: dictation, edit and meeting.
 */
namespace SpeakLord.Models;

/// <summary>Bekannte Workflow-IDs.</summary>
public static class Workflows
{
    public const string Dictation = "diktat";
    public const string Edit = "edit";
    public const string Meeting = "meeting";
}
