/*
 * Four glyph states: Ready, Recording, Processing and Error.
 */
namespace SpeakLord.Views.Controls;

public enum GlyphState
{
    Ready,

    Recording,

    Processing,

    Error,
}
