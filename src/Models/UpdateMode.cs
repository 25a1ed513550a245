/*
 * Three update behaviours, named Auto, Notify and Off.
 */
namespace SpeakLord.Models;

public enum UpdateMode
{
    Auto,
    Notify,
    Off,
}
