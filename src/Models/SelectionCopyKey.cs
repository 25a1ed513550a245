namespace SpeakLord.Models;

/// <summary>Tastenfolge zum Kopieren einer Selektion.</summary>
public enum SelectionCopyKey
{
    /// <summary>
    /// CtrlInsert is 0, so it is the default key sequence.
    /// </summary>
    CtrlInsert,

    CtrlC,
}
