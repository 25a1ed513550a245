using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace SpeakLord.Infrastructure;

/// <summary>
/// Work is the monitor's work area (without taskbar) in physical pixels; Scale is effective DPI
/// divided by 96, so 144 dpi gives 1.5.
/// </summary>
public readonly record struct MonitorArea(PixelRect Work, double Scale);

/// <summary>
/// Answers two questions: which monitor is ACTIVE (the desktop pattern — follow the user,
/// not the primary), and where a window goes there.
/// Monitor coordinates are physical pixels while WPF window sizes are device-independent.
/// So the geometry math runs in the monitor's own pixel space and gets applied with
/// SetWindowPos. Taskbar work area instead of monitor bounds, so the window never hides
/// behind a taskbar.
/// </summary>
public static class ScreenPlacement
{
    /// <summary>Which screen should have the window: prefer the active window (doesn't have
    /// to be ours), otherwise the cursor, otherwise the primary. Desktop shells don't count
    /// as "active" — otherwise the button always belongs to the primary monitor.</summary>
    public static MonitorArea ActiveMonitor()
    {
        // Any failure in the lookup is logged and falls through to the primary monitor, so callers
        // always get an area.
        try
        {
            var hwnd = NativeMethods.GetForegroundWindow();
            IntPtr monitor = IntPtr.Zero;

            // Minimized and desktop or taskbar windows are skipped, leaving the choice to the
            // cursor.
            if (hwnd != IntPtr.Zero && !NativeMethods.IsIconic(hwnd) && !IsDesktopShell(hwnd))
                monitor = NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MONITOR_DEFAULTTONEAREST);

            if (monitor == IntPtr.Zero
                && NativeMethods.GetCursorPos(out var cursor))
                monitor = NativeMethods.MonitorFromPoint(cursor, NativeMethods.MONITOR_DEFAULTTONEAREST);

            // GetMonitorInfo can fail for a handle, and then the primary monitor is used.
            if (monitor != IntPtr.Zero
                && Describe(monitor) is { } area)
                return area;
        }
        catch (Exception ex)
        {
            Log.Warn("Aktiver Bildschirm konnte nicht bestimmt werden.", ex);
        }
        return PrimaryFallback();
    }

    public static MonitorArea MonitorOf(IntPtr hwnd)
    {
        var monitor = NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MONITOR_DEFAULTTONEAREST);
        return monitor == IntPtr.Zero ? PrimaryFallback() : Describe(monitor) ?? PrimaryFallback();
    }

    /// <summary>Moves the window to the position chosen in the target monitor's pixel space.
    /// First corrects the size by the ratio of the target DPI to the current one, then places
    /// the window and measures the result — Windows may adjust the final frame, so up to three
    /// attempts follow the re-measured size.</summary>
    public static void MoveTo(Window window, MonitorArea target,
        Func<int, int, (int X, int Y)> position)
    {
        var hwnd = new WindowInteropHelper(window).EnsureHandle();
        if (!NativeMethods.GetWindowRect(hwnd, out var rect)) return;

        // Converts the frame to the target DPI: 400 px at scale 1 moving to a 1.5 monitor becomes
        // 600 px. The 0.5 floor keeps a tiny or zero current scale from blowing up the ratio.
        var ratio = target.Scale / Math.Max(0.5, CurrentScale(window));
        var width = (int)Math.Round((rect.Right - rect.Left) * ratio);
        var height = (int)Math.Round((rect.Bottom - rect.Top) * ratio);

        // The re-measured frame replaces the assumed size so the next position call centers or
        // clamps the real window; after three tries the last placement stays.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var (x, y) = position(width, height);
            // Move sets only the position (SWP_NOSIZE); any size change comes from Windows itself.
            Move(hwnd, x, y);

            if (!NativeMethods.GetWindowRect(hwnd, out var actual)) return;
            var measured = PixelRect.From(actual);
            if (measured.Left == x && measured.Top == y &&
                measured.Width == width && measured.Height == height) return;

            width = measured.Width;
            height = measured.Height;
        }
    }

    public static void Move(IntPtr hwnd, int x, int y) =>
        NativeMethods.SetWindowPos(hwnd, IntPtr.Zero, x, y, 0, 0,
            NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);

    public static PixelRect? WindowRect(IntPtr hwnd) =>
        NativeMethods.GetWindowRect(hwnd, out var rect) ? PixelRect.From(rect) : null;

    /// <summary>Top-left placement in physical pixels, set by the user dragging the button:
    /// the stored position is relative to the monitor (0..1) and carries four decimals; the
    /// window stays on the screen. Without a stored value it drops to the default spot:
    /// centered at the bottom.</summary>
    public static (int X, int Y) PlaceRelative(PixelRect work, int width, int height,
        double? relativeX, double? relativeY, int bottomGap)
    {
        // Room left beside the window; a window larger than the work area gets 0 and pins to the
        // left or top edge.
        var spareX = Math.Max(0, work.Width - width);
        var spareY = Math.Max(0, work.Height - height);

        // Example: work 1920 wide, window 320, so spare 1600; rx 0.25 puts Left at work.Left +
        // 400. NaN or infinite values count as no stored position.
        var x = relativeX is double rx && double.IsFinite(rx)
            ? work.Left + (int)Math.Round(Math.Clamp(rx, 0d, 1d) * spareX)
            : work.Left + spareX / 2;
        // Default sits bottomGap above the work area's bottom; if the gap exceeds the spare room
        // the window goes to the top.
        var y = relativeY is double ry && double.IsFinite(ry)
            ? work.Top + (int)Math.Round(Math.Clamp(ry, 0d, 1d) * spareY)
            : work.Top + Math.Max(0, spareY - bottomGap);
        return (x, y);
    }

    /// <summary>Four decimals, relative to the work area — the same number follows to the
    /// next monitor when there's room, and a window wider than the monitor pins to the edge.</summary>
    public static (double X, double Y) ToRelative(PixelRect work, PixelRect window)
    {
        // Inverse of PlaceRelative: 400 px offset with 1600 spare gives 0.25. With no spare room
        // the value is 0, not a division by zero.
        var spareX = work.Width - window.Width;
        var spareY = work.Height - window.Height;
        var x = spareX > 0 ? Math.Clamp((double)(window.Left - work.Left) / spareX, 0d, 1d) : 0d;
        var y = spareY > 0 ? Math.Clamp((double)(window.Top - work.Top) / spareY, 0d, 1d) : 0d;
        return (Math.Round(x, 4), Math.Round(y, 4));
    }

    /// <summary>Bottom right with a gap, clamped into the work area.</summary>
    public static (int X, int Y) PlaceBottomRight(PixelRect work, int width, int height, int gap)
    {
        var x = Math.Max(work.Left, work.Right - width - gap);
        var y = Math.Max(work.Top, work.Bottom - height - gap);
        return (x, y);
    }

    private static MonitorArea? Describe(IntPtr monitor)
    {
        var info = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
        if (!NativeMethods.GetMonitorInfo(monitor, ref info)) return null;

        // Windows 8.1+ — on older (not supported anyway) only 96 dpi remains.
        var scale = 1d;
        try
        {
            // Zero is S_OK; 120 dpi yields 1.25. Any other result keeps scale 1.
            if (NativeMethods.GetDpiForMonitor(monitor, NativeMethods.MDT_EFFECTIVE_DPI,
                    out var dpiX, out _) == 0 && dpiX > 0) scale = dpiX / 96.0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }

        return new MonitorArea(PixelRect.From(info.rcWork), scale);
    }

    private static MonitorArea PrimaryFallback()
    {
        // Point (0,0) with MONITOR_DEFAULTTOPRIMARY always resolves to the primary monitor.
        var monitor = NativeMethods.MonitorFromPoint(default, NativeMethods.MONITOR_DEFAULTTOPRIMARY);
        if (monitor != IntPtr.Zero && Describe(monitor) is { } area) return area;

        var work = SystemParameters.WorkArea;
        return new MonitorArea(
            new PixelRect((int)work.Left, (int)work.Top, (int)work.Right, (int)work.Bottom), 1d);
    }

    private static double CurrentScale(Window window)
    {
        try
        {
            return VisualTreeHelper.GetDpi(window).DpiScaleX;
        }
        catch
        {
            return 1d;
        }
    }

    private static bool IsDesktopShell(IntPtr hwnd)
    {
        var builder = new System.Text.StringBuilder(64);
        if (NativeMethods.GetClassName(hwnd, builder, builder.Capacity) == 0) return false;
        var className = builder.ToString();
        // Progman and WorkerW are desktop windows, Shell_TrayWnd the taskbar; they stay foreground
        // after a click on the desktop or taskbar.
        return className is "Progman" or "WorkerW" or "Shell_TrayWnd";
    }
}
