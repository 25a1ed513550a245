/*
 * Draws the app's glyph with GDI+ at any pixel size: a rounded plate in a state-dependent surface
 * color carrying three vertical bars, one dimmed, one bright and one in an accent color. Render
 * produces the tray bitmap for an AppState, RenderProgramIcon a fixed idle variant with enlarged
 * bars, and WriteProgramIcon packs several of those into an .ico file. Both renderers pick colors
 * through ColorsFor and share the Rounded and FillBar helpers; at 20 pixels and below they use a
 * 16-unit pixel grid, above it a 32-unit vector grid. ToIcon turns a rendered bitmap into an Icon.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using SpeakLord.Services;

namespace SpeakLord.Infrastructure;

/// <summary>
/// The tray icon drawn as code, not shipped as PNG sizes: a rounded square surface in the
/// primary action color with three rising bars. The colors are the same BrandPalette the
/// window renders.
/// </summary>
public static class TrayGlyph
{
    /// <summary>
    /// Surface fills the plate, Bar colors the dimmed and bright bars, AccentBar the third bar.
    /// </summary>
    public readonly record struct Colors(Color Surface, Color Bar, Color AccentBar);

    /// <summary>
    /// Recording, Processing and Error recolor the plate and use a single bar color throughout;
    /// every other state takes the primary action colors with BrandRec on the accent bar.
    /// lightTaskbar only selects the BrandPalette variant.
    /// </summary>
    public static Colors ColorsFor(AppState state, bool lightTaskbar)
    {
        var brand = BrandPalette.For(lightTaskbar);
        return state switch
        {
            AppState.Recording => new(brand.BrandRec, Color.White, Color.White),
            AppState.Processing => new(brand.AiWorking, Color.White, Color.White),
            AppState.Error => new(brand.Warning, BrandPalette.OnWarning, BrandPalette.OnWarning),
            _ => new(brand.PrimaryAction, brand.PrimaryActionText, brand.BrandRec)
        };
    }

    /// <summary>Enlargement of the program icon's bars around the icon centre.</summary>
    public const float ProgramIconBarScale = 1.3f;

    /// <summary>
    /// Returns a new bitmap the caller must dispose; all brushes and paths used for drawing are
    /// disposed here.
    /// </summary>
    public static Bitmap Render(int size, AppState state, bool lightTaskbar)
    {
        var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.Transparent);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;

        var (surface, bar, accent) = ColorsFor(state, lightTaskbar);
        using var surfaceBrush = new SolidBrush(surface);
        using var bright = new SolidBrush(bar);
        // The dimmed bar is the bar color at alpha 0xE0, so the back bar reads slightly softer
        // than the bright one.
        using var dimmed = new SolidBrush(Color.FromArgb(0xE0, bar.R, bar.G, bar.B));
        using var accentBrush = new SolidBrush(accent);

        // Small sizes use a 16-unit grid: at size 20 the scale is 1.25, and FillBar floors every
        // coordinate so bar edges land on whole pixels.
        if (size <= 20)
        {
            // Pixel-snapped for the small tray sizes: bar edges fall on whole device pixels.
            var scale = size / 16f;
            using (var plate = Rounded(0, 0, size, size, 4.5f * scale))
                g.FillPath(surfaceBrush, plate);

            // Antialiasing is switched off only after the plate is filled, so the plate corners
            // stay smooth while the bars get hard edges.
            g.SmoothingMode = SmoothingMode.None;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            FillBar(g, dimmed, 4, 6, 4, scale);
            FillBar(g, bright, 7, 3, 10, scale);
            FillBar(g, accentBrush, 10, 5, 6, scale);
            return bitmap;
        }

        // Larger sizes are laid out on a 32-unit grid; at 48 pixels one unit is 1.5 pixels.
        var unit = size / 32f;

        // Snap scales a grid coordinate to pixels and rounds it, e.g. 14.4 at unit 1.5 gives 21.6,
        // rounded to 22.
        float Snap(float v) => MathF.Round(v * unit);

        using (var plate = Rounded(1.5f * unit, 1.5f * unit, 29f * unit, 29f * unit, 9 * unit))
            g.FillPath(surfaceBrush, plate);

        // Faint white outline at alpha 0x29, inset half a unit inside the plate; the pen width
        // follows the unit but stays between 1 and 2.5 pixels.
        using (var outline = new Pen(Color.FromArgb(0x29, 0xFF, 0xFF, 0xFF),
                   Math.Clamp(unit, 1f, 2.5f)))
        using (var outlinePath = Rounded(2f * unit, 2f * unit, 28f * unit, 28f * unit, 8.5f * unit))
            g.DrawPath(outline, outlinePath);

        // The three bars share a width of 3.2 units and differ in top and height, the middle one
        // being tallest at 17 units; a radius of half the width gives them round ends.
        using (var back = Rounded(Snap(8.5f), Snap(12f), Snap(3.2f), Snap(8f), 1.6f * unit))
            g.FillPath(dimmed, back);
        using (var mid = Rounded(Snap(14.4f), Snap(7.5f), Snap(3.2f), Snap(17f), 1.6f * unit))
            g.FillPath(bright, mid);
        using (var front = Rounded(Snap(20.3f), Snap(11f), Snap(3.2f), Snap(10f), 1.6f * unit))
            g.FillPath(accentBrush, front);

        return bitmap;
    }

    /// <summary>Sizes written into the program icon. 16 and 20 are pixel art; the rest
    /// are drawn vectorially with enlarged bars.</summary>
    public static readonly int[] ProgramIconSizes =
        { 16, 20, 24, 30, 32, 36, 40, 48, 64, 128, 256 };

    /// <summary>
    /// Always draws the Idle colors of the light-taskbar palette, regardless of any state, on a
    /// plate that fills almost the whole square.
    /// </summary>
    public static Bitmap RenderProgramIcon(int size)
    {
        var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.Transparent);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;

        var (surface, bar, accent) = ColorsFor(AppState.Idle, lightTaskbar: true);
        using var surfaceBrush = new SolidBrush(surface);
        using var bright = new SolidBrush(bar);
        using var dimmed = new SolidBrush(Color.FromArgb(0xE0, bar.R, bar.G, bar.B));
        using var accentBrush = new SolidBrush(accent);

        if (size <= 20)
        {
            // Pixel art for the small sizes, snapped per device pixel.
            var scale = size / 16f;
            using (var plate = Rounded(0, 0, size, size, 4.5f * scale))
                g.FillPath(surfaceBrush, plate);
            g.SmoothingMode = SmoothingMode.None;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            // These pixel-art bars are taller and spread wider than the tray variant's, e.g. the
            // middle bar spans 12 grid rows from row 2 instead of 10 from row 3.
            FillBar(g, dimmed, 3, 5, 6, scale);
            FillBar(g, bright, 7, 2, 12, scale);
            FillBar(g, accentBrush, 11, 4, 8, scale);
            return bitmap;
        }

        var unit = size / 32f;
        using (var plate = Rounded(0.5f * unit, 0.5f * unit, 31f * unit, 31f * unit, 8.5f * unit))
            g.FillPath(surfaceBrush, plate);
        // The outline width is clamped to 1..3 pixels and the path is inset by half of it, so the
        // stroke stays inside the plate.
        var outlineWidth = Math.Clamp(unit, 1f, 3f);
        using (var outline = new Pen(Color.FromArgb(0x48, 0xFF, 0xFF, 0xFF), outlineWidth))
        using (var outlinePath = Rounded(0.5f * unit + outlineWidth / 2, 0.5f * unit + outlineWidth / 2,
                   31f * unit - outlineWidth, 31f * unit - outlineWidth, 8.5f * unit - outlineWidth / 2))
            g.DrawPath(outline, outlinePath);

        // Each bar is scaled by ProgramIconBarScale around the grid centre 16 before snapping: the
        // middle bar's top 7.5 moves to 16 + (7.5 − 16) × 1.3 = 4.95 units and its height 17 grows
        // to 22.1 units.
        void Bar(Brush brush, float x, float y, float width, float height)
        {
            var snappedX = Snap(16f + (x - 16f) * ProgramIconBarScale);
            var snappedY = Snap(16f + (y - 16f) * ProgramIconBarScale);
            // The width never drops below 2 pixels, so bars stay visible at small units; the
            // radius of half the snapped width makes them pill-shaped.
            var snappedWidth = Math.Max(2f, Snap(width * ProgramIconBarScale));
            var snappedHeight = Snap(height * ProgramIconBarScale);
            using var path = Rounded(snappedX, snappedY, snappedWidth, snappedHeight, snappedWidth / 2);
            g.FillPath(brush, path);
        }

        float Snap(float v) => MathF.Round(v * unit);

        Bar(dimmed, 8.5f, 12f, 3.2f, 8f);
        Bar(bright, 14.4f, 7.5f, 3.2f, 17f);
        Bar(accentBrush, 20.3f, 11f, 3.2f, 10f);
        return bitmap;
    }

    /// <summary>Writes the program icon as an .ico file with one PNG image per size.</summary>
    public static void WriteProgramIcon(string path, IReadOnlyList<int>? sizes = null)
    {
        // Every size is rendered and PNG-encoded up front, because the directory written next
        // needs each image's byte length before any image data.
        var images = (sizes ?? ProgramIconSizes).Select(size =>
        {
            using var bitmap = RenderProgramIcon(size);
            using var png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            return (Size: size, Data: png.ToArray());
        }).ToList();

        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms, System.Text.Encoding.ASCII, leaveOpen: true);
        // ICONDIR header: reserved 0, type 1 for an icon, then the image count.
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)images.Count);

        // Image data starts after the 6-byte header and one 16-byte entry per image; with the 11
        // default sizes that is 6 + 176 = 182 bytes.
        var offset = 6 + 16 * images.Count;
        foreach (var image in images)
        {
            // 256 is encoded as 0 in the entry.
            var dimension = image.Size >= 256 ? (byte)0 : (byte)image.Size;
            writer.Write(dimension);
            writer.Write(dimension);
            // Color count and reserved byte are zero, followed by one color plane and 32 bits per
            // pixel.
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write((uint)image.Data.Length);
            writer.Write((uint)offset);
            offset += image.Data.Length;
        }
        // Image data is written in the same order as the entries, so each offset computed above
        // points at its own PNG.
        foreach (var image in images) writer.Write(image.Data);

        // The whole file is built in memory and written in one call, replacing any existing file
        // at path.
        File.WriteAllBytes(path, ms.ToArray());
    }

    /// <summary>
    /// Grid coordinates are multiplied by the scale and floored; the bar width is two grid units
    /// but at least 2 pixels, the height at least 1. At size 20, x 7 and height 10 give x 8 and
    /// height 12.
    /// </summary>
    private static void FillBar(Graphics g, Brush brush, int x, int y, int height, float scale)
    {
        var px = (int)MathF.Floor(x * scale);
        var py = (int)MathF.Floor(y * scale);
        var w = Math.Max(2, (int)MathF.Floor(2 * scale));
        var h = Math.Max(1, (int)MathF.Floor(height * scale));
        g.FillRectangle(brush, px, py, w, h);
    }

    private static GraphicsPath Rounded(float x, float y, float width, float height, float radius)
    {
        // The corner diameter is capped at the shorter side, so an oversized radius yields a
        // stadium shape instead of overlapping arcs; at half a pixel or less the path is a plain
        // rectangle.
        var d = Math.Min(radius * 2, Math.Min(width, height));
        var path = new GraphicsPath();
        if (d <= 0.5f)
        {
            path.AddRectangle(new RectangleF(x, y, width, height));
            return path;
        }

        // Arcs run clockwise from the top-left corner; GDI+ joins consecutive arcs with straight
        // edges and CloseFigure adds the left side.
        path.AddArc(x, y, d, d, 180, 90);
        path.AddArc(x + width - d, y, d, d, 270, 90);
        path.AddArc(x + width - d, y + height - d, d, d, 0, 90);
        path.AddArc(x, y + height - d, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }

    // Icon.Clone() copies the image — the handle has to be released afterwards,
    // or every state change leaks one GDI icon.
    public static System.Drawing.Icon ToIcon(Bitmap bitmap)
    {
        // GetHicon creates a native icon handle that the Bitmap does not own.
        var handle = bitmap.GetHicon();
        try
        {
            using var icon = System.Drawing.Icon.FromHandle(handle);
            return (System.Drawing.Icon)icon.Clone();
        }
        finally
        {
            // Runs even when FromHandle or Clone throws, so the handle is released on every path.
            NativeMethods.DestroyIcon(handle);
        }
    }
}
