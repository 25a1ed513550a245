using System.IO;
using SpeakLord.Infrastructure;
using SpeakLord.Models;

namespace SpeakLord.Services;

/// <summary>Decides which message the startup balloon shows. Nothing shows when the notice is
/// turned off, the hotkey could not be registered or the app was started with a command
/// (for example from a single-instance call).</summary>
public static class StartupNotices
{
    /// <summary>
    /// The checks run in a fixed order and the first match wins. A transcription service that
    /// cannot be reached outranks an AI step that cannot be reached, which outranks missing setup
    /// or a missing key. Moving a check changes which single message users see.
    /// </summary>
    public static StartupNotice? Build(AppSettings settings, VoiceMode activeMode,
                                       bool hotkeyRegistered, string? startCommand = null,
                                       bool offline = false)
    {
        if (!settings.ShowReadyNotice || !hotkeyRegistered || !string.IsNullOrEmpty(startCommand))
            return null;

        var hotkey = settings.Hotkey.ToString();
        // This check comes first because without transcription no mode works, whether or not it
        // uses AI.
        if (offline && !NetworkGuard.IsLocal(settings.Stt.BaseUrl))
        {
            // Offline mode only allows connections to this PC, so a transcription service
            // elsewhere cannot be reached.
            var provider = ProviderPresets.DescribeProvider(settings.Stt);
            return new StartupNotice("SpeakLord läuft – noch nicht einsatzbereit",
                "„Ohne Internet arbeiten“ ist eingeschaltet, die Transkription ist aber auf " + provider + " eingestellt. " +
                "Wähle einen Dienst auf diesem PC, sonst kann keine Aufnahme verarbeitet werden.",
                Ready: false,
                Summary: "Noch nicht einsatzbereit: Ohne Internet ist " + provider + " für die Transkription nicht erreichbar.",
                SettingsPage: SettingsPages.Api);
        }

        // Only the active mode counts, so a remote AI service produces no message while the active
        // mode has UseLlm off.
        if (offline && activeMode.UseLlm && !NetworkGuard.IsLocal(settings.Llm.BaseUrl))
        {
            // The transcription can work, but the AI step of the active mode cannot be reached.
            var llmProvider = ProviderPresets.DescribeProvider(settings.Llm);
            return new StartupNotice("SpeakLord läuft – KI-Bearbeitung nicht erreichbar",
                $"„Ohne Internet arbeiten“ ist eingeschaltet, der aktive Modus „{activeMode.Name}“ nutzt aber {llmProvider}. " +
                "Bis ein Dienst auf diesem PC eingestellt ist, funktionieren nur Modi ohne KI-Bearbeitung.",
                Ready: false,
                Summary: $"Ohne Internet ist {llmProvider} für den Modus „{activeMode.Name}“ nicht erreichbar.",
                SettingsPage: SettingsPages.Api);
        }

        // The offline checks come first, so an offline user sees the unreachable service named
        // instead of the general setup hint.
        if (AiSetup.IsNeeded(settings))
        {
            return new StartupNotice("SpeakLord läuft – noch nicht einsatzbereit",
                "Damit SpeakLord deine Aufnahmen in Text verwandeln kann, braucht es eine KI. Trag unter „KI / API“ den API-Key eines Cloud-Anbieters ein – oder stell dort auf „Offline“, dann läuft die KI kostenlos auf diesem PC.",
                Ready: false,
                Summary: "Noch nicht einsatzbereit: Es ist noch keine KI eingerichtet (online mit API-Key oder offline auf diesem PC).",
                SettingsPage: SettingsPages.Api);
        }

        // A missing key matters only when the active mode uses AI, since modes without it still
        // work.
        if (activeMode.UseLlm && OrchestratorService.IsCloudKeyMissing(settings.Llm))
        {
            // The transcription works, but the active mode needs an AI step that has no key.
            var provider = ProviderPresets.DescribeProvider(settings.Llm);
            return new StartupNotice("SpeakLord läuft – KI-Bearbeitung noch nicht eingerichtet",
                $"Der aktive Modus „{activeMode.Name}“ nutzt {provider}, dafür ist noch kein API-Key hinterlegt. " +
                "Bis dahin funktionieren nur Modi ohne KI-Bearbeitung.",
                Ready: false,
                Summary: $"Für den aktiven Modus „{activeMode.Name}“ fehlt noch der API-Key von {provider}.",
                SettingsPage: SettingsPages.Api);
        }

        // SettingsPage is null here, so Duration is 6 seconds instead of the 15 used by the hints.
        return new StartupNotice("SpeakLord ist bereit",
            $"Aufnahme mit {hotkey} starten und stoppen. Aktiver Modus: {activeMode.Name}.",
            Ready: true,
            Summary: "SpeakLord ist bereit – Aufnahme mit " + hotkey + ".",
            SettingsPage: null);
    }
}

/// <summary>Settings could not be read or written.</summary>
public sealed class SettingsFileUnavailableException : IOException
{
    /// <summary>
    /// Deriving from IOException lets callers that catch IOException also catch this.
    /// </summary>
    public SettingsFileUnavailableException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>The short message the startup balloon shows, optionally linking to a settings page.</summary>
public sealed record StartupNotice(string Title, string Message, bool Ready, string Summary, int? SettingsPage)
{
    /// <summary>How long the balloon stays up. Hints that link to the settings stay up longer.</summary>
    public TimeSpan Duration => TimeSpan.FromSeconds(SettingsPage is null ? 6 : 15);
}
