/*
 * Notification surface for session results with an unnamed-speaker count, info messages that may
 * name a settings page, mic drop and missing speaker models.
 */
using SpeakLord.Models;

namespace SpeakLord.Services;

public interface INotifier
{
    void ShowResult(
        SessionRecord record,
        string title,
        string message,
        int unnamedSpeakers = 0);

    void ShowInfo(string title, string message, int? settingsPage = null);

    void MicDrop();

    void ShowSpeakerModelsMissing(string title, string message);
}
