/*
 * Four fallback settings, from NoExtraCost up to AnyPrice, plus Off.
 */
namespace SpeakLord.Models;

public enum FallbackMode
{
    NoExtraCost,

    SlightlyPricier,

    AnyPrice,

    Off,
}
