/*
 * Four processing stages: import, speakers, transcription and LLM.
 */
namespace SpeakLord.Services;

public enum ProcessingStage
{
    Import,

    Speakers,

    Transcription,

    Llm,
}
