namespace SpeakLord.Services;

/// <summary>Ein Audiogerät für die Eingabeauswahl.</summary>
public sealed record AudioDeviceInfo(string Id, string Name)
{
    /// <summary>
    /// List controls show items via ToString, so only the name appears instead of the record print.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Ergebnis einer Aufnahme: Datei, Dauer und Spitzenpegel.</summary>
public sealed record RecordingResult(string FilePath, TimeSpan Duration, float PeakLevel);

/// <summary>
/// Was die Aufnahme hörte: welche Quellen liefen und ihre Spitzenpegel.
/// </summary>
public sealed record CaptureLevels(bool HasMicrophone, bool HasSystem, float MicrophonePeak, float SystemPeak);

/// <summary>Die Aufnahme ließ sich nicht starten oder lieferte nichts Brauchbares.</summary>
public sealed class CaptureFailedException : Exception
{
    public CaptureFailedException(CaptureFailure failure, string message, Exception innerException)
        : base(message, innerException)
    {
        // Callers can branch on Failure without parsing the message text.
        Failure = failure;
    }

    public CaptureFailure Failure { get; }
}
