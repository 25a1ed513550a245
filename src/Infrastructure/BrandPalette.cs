using System.Drawing;

namespace SpeakLord.Infrastructure;

/// <summary>
/// The brand colours shared by the tray icon and the window themes. A light taskbar gets the
/// deeper variants, so the icon keeps its contrast.
/// </summary>
public sealed record BrandPalette(Color BrandRec, Color AiWorking, Color Warning, Color PrimaryAction, Color PrimaryActionText)
{
    /// <summary>Text and bars drawn on the warning colour.</summary>
    public static readonly Color OnWarning = Color.FromArgb(0x1F, 0x1A, 0x0E);

    private static readonly BrandPalette Dark = new(
        Color.FromArgb(0xE5, 0x48, 0x4D), Color.FromArgb(0x7C, 0x6C, 0xF2), Color.FromArgb(0xF5, 0xB0, 0x2E),
        Color.FromArgb(0x2B, 0x31, 0x3D), Color.White);

    private static readonly BrandPalette Light = new(
        Color.FromArgb(0xD1, 0x34, 0x38), Color.FromArgb(0x5B, 0x4B, 0xDB), Color.FromArgb(0xE0, 0x9B, 0x1A),
        Color.FromArgb(0x1F, 0x24, 0x2E), Color.White);

    public static BrandPalette For(bool lightTaskbar) => lightTaskbar ? Light : Dark;
}
