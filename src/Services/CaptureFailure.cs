namespace SpeakLord.Services;

/// <summary>Wodurch eine Aufnahme beendet wurde.</summary>
public enum CaptureFailure
{
    /// <summary>
    /// DeviceLost is 0, the default of an unset capture failure.
    /// </summary>
    DeviceLost,

    WriteFailed,
}
