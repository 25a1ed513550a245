/*
 * Three sound cues, for start, stop and done.
 */
namespace SpeakLord.Services;

public enum ChimeCue
{
    Start,
    Stop,
    Done,
}
