/*
 * Tray menu actions, with None as the default zero value.
 */
namespace SpeakLord.Services;

internal enum TrayAction
{
    None,
    Toggle,
    Meeting,
    Import,
    CopyLastResult,
    SelectMode,
    SetSource,
    OpenFolder,
    Settings,
    SetupAi,
    Update,
    Exit,
}
