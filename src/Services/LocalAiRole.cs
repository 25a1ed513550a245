/*
 * Two roles that local AI can serve: transcription or text.
 */
namespace SpeakLord.Services;

public enum LocalAiRole
{
    Transcription,

    Text,
}
