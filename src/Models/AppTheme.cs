/*
 * Three theme options: System alongside the fixed Light and Dark.
 */
namespace SpeakLord.Models;

public enum AppTheme
{
    System,
    Light,
    Dark,
}
