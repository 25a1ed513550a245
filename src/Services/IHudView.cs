/*
 * Contract for the recording HUD that services drive: the recording view with its modes and source
 * label, edit context, the active mode, cancel confirmation, processing status with an optional
 * progress fraction, errors with a retry flag and hints, done messages, and hiding.
 */
using SpeakLord.Models;

namespace SpeakLord.Services;

public interface IHudView
{
    void ShowRecording(
        IReadOnlyList<VoiceMode> modes,
        string activeModeId,
        string sourceLabel);

    void SetSourceLabel(string sourceLabel);

    void SetEditContext(int? characterCount);

    void SetActiveMode(string modeId);

    void ShowCancelConfirmation();

    void ShowProcessing(string status);

    void SetProgress(double? fraction);

    void ShowError(
        string message,
        bool canRetry,
        string? pricierHint = null,
        bool settingsFirst = false);

    void ShowHint(string message, bool isError);

    void ShowDone(string message);

    void HideHud();
}
