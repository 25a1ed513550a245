/*
 * Wraps the Win32 clipboard API for reading and writing Unicode text. Each operation that needs
 * the clipboard opens it through Open, which retries briefly while another process holds it, and
 * closes it in a finally block. SetText writes CF_UNICODETEXT and then attaches registered privacy
 * formats as DWORD values, which keep the text out of clipboard history and cloud sync and, if
 * transient, also mark it as excluded from monitoring. SequenceNumber and IsEmpty query the
 * clipboard without opening it.
 */
using System.Runtime.InteropServices;

namespace SpeakLord.Infrastructure;

internal static class Win32Clipboard
{
    /// <summary>
    /// Registered format IDs are looked up once, when the type is first used;
    /// RegisterClipboardFormat returns 0 on failure, and SetDword then skips that format.
    /// </summary>
    private static readonly uint ExcludeFromMonitoring =
        NativeMethods.RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing");

    private static readonly uint CanIncludeInHistory =
        NativeMethods.RegisterClipboardFormat("CanIncludeInClipboardHistory");

    private static readonly uint CanUploadToCloud =
        NativeMethods.RegisterClipboardFormat("CanUploadToCloudClipboard");

    [DllImport("user32.dll")]
    private static extern int CountClipboardFormats();

    /// <summary>
    /// The sequence number changes whenever the clipboard content changes, so comparing two reads
    /// shows whether anything was written in between.
    /// </summary>
    public static uint SequenceNumber => NativeMethods.GetClipboardSequenceNumber();

    public static bool IsEmpty => CountClipboardFormats() == 0;

    /// <summary>Leert das Clipboard; auch diese Aktion erhöht die Sequence Number.</summary>
    public static bool Clear()
    {
        if (!Open()) return false;
        try
        {
            return NativeMethods.EmptyClipboard();
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }

    public static string? GetText()
    {
        // Checks for text before opening, so a clipboard without text returns null without locking
        // out other processes.
        if (!NativeMethods.IsClipboardFormatAvailable(NativeMethods.CF_UNICODETEXT)) return null;
        if (!Open()) return null;
        try
        {
            var handle = NativeMethods.GetClipboardData(NativeMethods.CF_UNICODETEXT);
            if (handle == IntPtr.Zero) return null;
            var ptr = NativeMethods.GlobalLock(handle);
            if (ptr == IntPtr.Zero) return null;
            try
            {
                // GlobalSize gives the block size in bytes, which can exceed the string, so the
                // whole block is read and cut at the first NUL; e.g. a 12-byte block gives 6
                // chars, and "abc\0" plus padding becomes "abc".
                int charCount = (int)(NativeMethods.GlobalSize(handle).ToUInt64() / sizeof(char));
                var text = Marshal.PtrToStringUni(ptr, charCount);
                int nul = text.IndexOf('\0');
                return nul >= 0 ? text[..nul] : text;
            }
            finally
            {
                // The handle from GetClipboardData still belongs to the clipboard, so it is only
                // unlocked here, never freed.
                NativeMethods.GlobalUnlock(handle);
            }
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }

    public static bool SetText(string text, bool transient = false)
    {
        if (!Open()) return false;
        try
        {
            // Emptying takes ownership of the clipboard for this process, which SetClipboardData
            // needs.
            NativeMethods.EmptyClipboard();
            // Example: "Hi" needs (2 + 1) * 2 = 6 bytes.
            int byteCount = (text.Length + 1) * sizeof(char); // inkl. terminierendem Nul
            var handle = NativeMethods.GlobalAlloc(NativeMethods.GMEM_MOVEABLE, (UIntPtr)byteCount);
            if (handle == IntPtr.Zero) return false;
            var ptr = NativeMethods.GlobalLock(handle);
            if (ptr == IntPtr.Zero)
            {
                NativeMethods.GlobalFree(handle);
                return false;
            }
            Marshal.Copy(text.ToCharArray(), 0, ptr, text.Length);
            // Marshal.Copy writes only Length chars, so the terminating NUL is written separately
            // at byte offset Length * 2.
            Marshal.WriteInt16(ptr, text.Length * sizeof(char), 0);
            NativeMethods.GlobalUnlock(handle);
            // Once SetClipboardData succeeds the system owns the handle, so it is freed only when
            // the call fails.
            if (NativeMethods.SetClipboardData(NativeMethods.CF_UNICODETEXT, handle) == IntPtr.Zero)
            {
                NativeMethods.GlobalFree(handle);
                return false;
            }

            // Privacy formats go in during the same open session, after the text; if one cannot be
            // set, the method still returns true.
            foreach (var (format, value) in PrivacyFormats(transient))
                SetDword(format, value);
            return true;
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }

    /// <summary>
    /// History and cloud flags are always set to 0; transient adds the monitoring exclusion flag
    /// with value 1.
    /// </summary>
    internal static IReadOnlyList<(uint Format, int Value)> PrivacyFormats(bool transient)
    {
        var values = new List<(uint, int)>
        {
            (CanIncludeInHistory, 0),
            (CanUploadToCloud, 0),
        };
        if (transient) values.Add((ExcludeFromMonitoring, 1));
        return values;
    }

    private static void SetDword(uint format, int value)
    {
        // A format of 0 means registration failed, so nothing is written.
        if (format == 0) return;
        var handle = NativeMethods.GlobalAlloc(
            NativeMethods.GMEM_MOVEABLE, (UIntPtr)sizeof(int));
        if (handle == IntPtr.Zero) return;
        var ptr = NativeMethods.GlobalLock(handle);
        if (ptr == IntPtr.Zero)
        {
            NativeMethods.GlobalFree(handle);
            return;
        }
        Marshal.WriteInt32(ptr, value);
        NativeMethods.GlobalUnlock(handle);
        if (NativeMethods.SetClipboardData(format, handle) == IntPtr.Zero)
            NativeMethods.GlobalFree(handle);
    }

    private static bool Open()
    {
        // Up to 12 attempts, each followed by a 10 ms sleep, about 120 ms in all, before a warning
        // is logged and false is returned.
        for (int i = 0; i < 12; i++)
        {
            if (NativeMethods.OpenClipboard(IntPtr.Zero)) return true;
            Thread.Sleep(10);
        }
        Log.Warn("Zwischenablage ist durch eine andere Anwendung gesperrt.");
        return false;
    }
}
