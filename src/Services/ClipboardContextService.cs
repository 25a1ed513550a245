using System.Diagnostics;
using System.Runtime.InteropServices;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using static SpeakLord.Infrastructure.NativeMethods;

namespace SpeakLord.Services;

/// <summary>
/// Arbeitet am Text: die aktuelle Markierung im Zielfenster erkennen und das
/// Ergebnis zurück einfügen.
/// </summary>
public sealed class ClipboardContextService
{
    /// <summary>
    /// Generic Ctrl is used for the chords; the left and right codes are only for checking and
    /// releasing held keys.
    /// </summary>
    private const ushort VK_CONTROL = 0x11;

    /// <summary>Modifikatoren des Auslösers, deren Freigabe vor dem Kopier-Shortcut abgewartet wird.</summary>
    private static readonly int[] ShiftAltWinKeys = [VK_LSHIFT, VK_RSHIFT, VK_LMENU, VK_RMENU, VK_LWIN, VK_RWIN];
    /// <summary>
    /// Unlike the selection wait, this also includes both Ctrl keys, because SendChord reuses a
    /// Ctrl that is already held.
    /// </summary>
    private static readonly int[] AllModifierKeys = [VK_LSHIFT, VK_RSHIFT, VK_LMENU, VK_RMENU, VK_LWIN, VK_RWIN, VK_LCONTROL, VK_RCONTROL];

    /// <summary>
    /// Konsolenfenster-/Terminalemulator-Klassen. Hier hat „Strg+C“ in der Praxis
    /// eine andere Bedeutung als in GUI-Apps: Terminals fassen Strg+C/Strg+Einfg
    /// zum Programmstopp zusammen bzw. nehmen sie nicht als „kopieren“ an.
    /// </summary>
    private static readonly HashSet<string> ConsoleWindowClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "ConsoleWindowClass", // conhost.exe: cmd.exe, PowerShell 5.1, klassische `*.exe`-Konsolen
        "CASCADIA_HOSTING_WINDOW_CLASS", // Windows Terminal (wt.exe)
        "mintty", // Git Bash, MSYS2, Cygwin
        "PuTTY", // PuTTY/KiTTY
        "VirtualConsoleClass"
    };

    private readonly StorageService _storage;
    public ClipboardContextService(StorageService storage) => _storage = storage;

    /// <summary>Das Fenster, das im Vordergrund ist (das Ziel für Einfügung und Markierung).</summary>
    public static IntPtr GetForegroundWindowHandle() => GetForegroundWindow();

    /// <summary>
    /// Versucht, den aktuell markierten Text im Zielfenster zu ermitteln – durch
    /// Simulieren des Kopier-Shortcuts (<see cref="SelectionCopyKey"/>) und
    /// Lesen der Zwischenablage, mit Sicherung und Wiederherstellung danach.
    /// </summary>
    public string? DetectSelection(IntPtr targetHwnd)
    {
        var settings = _storage.Settings;
        if (!settings.DetectSelection || targetHwnd == IntPtr.Zero || !IsWindow(targetHwnd))
        {
            return null;
        }

        // Konsolenfenster (cmd.exe, PowerShell conhost, Windows Terminal u. a.) akzeptieren
        // Strg+C bzw. Strg+Einfg nicht verlässlich als „kopieren“: Strg+C beendet stattdessen die
        // laufende Programmausgabe. Also dort (sowie im eigenen Prozess und in ausgeschlossenen
        // Programmen) gar nicht kopieren, sondern direkt aufgeben.
        if (IsExcludedTarget(targetHwnd, settings))
        {
            return null;
        }

        try
        {
            // Der Auslöser ist meist noch Teil der Tasten-Kombination –
            // wie beim Einfügen auf Freigabe der Modifikatoren warten, bevor der Kopier-Shortcut
            // gesendet wird, sonst entstünde aus z. B. Shift+Alt+C ein anderer Shortcut.
            if (!WaitForRelease(ShiftAltWinKeys, 350))
            {
                ReleaseKeys(ShiftAltWinKeys);
            }

            // Focus may have moved during the wait, and the copy chord would then reach another
            // window.
            if (GetForegroundWindow() != targetHwnd)
            {
                return null; // Ziel hat keinen Vordergrund-Fokus
            }

            // Zwischenablage sichern (Text oder „leer/kein Text“).
            var backup = Win32Clipboard.GetText();
            // A null backup alone cannot tell an empty clipboard from non-text content. Only a
            // clipboard that was really empty is cleared afterwards; non-text content is not put
            // back.
            var wasEmpty = backup is null && Win32Clipboard.IsEmpty;

            // This is taken before the copy chord, so any later change counts as the copy's
            // result. If nothing changes, the wait below times out and no selection is reported.
            var changedFrom = Win32Clipboard.SequenceNumber;

            // Strg+C oder – je nach Einstellung – Strg+Einfg.
            if (settings.SelectionCopyKey == SelectionCopyKey.CtrlC)
            {
                SendChord(VK_CONTROL, VK_C, extended: false); // Strg+C
            }
            else
            {
                SendChord(VK_CONTROL, VK_INSERT, extended: true); // Strg+Einfg
            }

            // The clipboard is polled every 15 ms, with the limit kept within 60–1000 ms. A
            // setting of 100 gives seven polls, about 105 ms.
            var timeout = Math.Clamp(settings.SelectionTimeoutMs, 60, 1000);
            var changed = false;
            for (var t = 0; t < timeout; t += 15)
            {
                Thread.Sleep(15);
                if (Win32Clipboard.SequenceNumber != changedFrom)
                {
                    changed = true;
                    break;
                }
            }

            if (!changed)
            {
                // The clipboard has not changed, so there is nothing to restore.
                return null;
            }

            // This is a short pause after the change is seen and before the text is read.
            Thread.Sleep(25);
            var selected = Win32Clipboard.GetText();

            // Frühere Zwischenablage wiederherstellen.
            if (backup is not null)
            {
                Win32Clipboard.SetText(backup, transient: true);
            }
            else if (wasEmpty)
            {
                Win32Clipboard.Clear();
            }

            return string.IsNullOrWhiteSpace(selected) ? null : selected;
        }
        catch (Exception ex)
        {
            Log.Warn("Markierungs-Erkennung fehlgeschlagen.", ex);
            return null;
        }
    }

    /// <summary>
    /// Ziele, in denen nicht kopiert wird: das eigene Programm, Konsolen und
    /// Terminalemulatoren (Strg+C = Programmstopp) sowie die in den Einstellungen
    /// ausgeschlossenen Prozesse.
    /// </summary>
    private static bool IsExcludedTarget(IntPtr hwnd, AppSettings settings)
    {
        _ = GetWindowThreadProcessId(hwnd, out var pid);
        if ((int)pid == Environment.ProcessId)
        {
            return true; // Der eigene Dialog/die eigene Blase
        }
        if (ConsoleWindowClasses.Contains(GetWindowClass(hwnd)))
        {
            return true; // Konsolen und Terminalemulatoren – Strg+C = Stopp
        }

        try
        {
            // The process may have exited in the meantime; any failure here counts as not
            // excluded.
            using var process = Process.GetProcessById((int)pid);
            var name = process.ProcessName; // ohne .exe-Endung, nach Windows-Art
            return settings.SelectionExcludedProcesses
                .Any(p => string.Equals(Strip(p), name, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>'notepad.exe' → 'notepad'.</summary>
    internal static string Strip(string value)
    {
        value = value.Trim();
        // " Notepad.EXE " becomes "Notepad"; only one trailing ".exe" is removed.
        return value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? value[..^4]
            : value;
    }

    /// <summary>
    /// Fügt den Text in das Zielfenster (Strg+V) ein. Der Zielfokus wird vorher
    /// verlässlich wiederhergestellt; Modifikatoren der Diktat-Kombination werden
    /// vorher freigegeben. <paramref name="keepInClipboard"/> lässt den Text in der
    /// Zwischenablage statt der alten zu hinterlassen (das Ergebnis soll bleiben).
    /// </summary>
    public PasteOutcome Paste(IntPtr targetHwnd, string text, bool keepInClipboard = false)
    {
        var settings = _storage.Settings;
        if (targetHwnd == IntPtr.Zero || !IsWindow(targetHwnd))
        {
            // Without a valid target window, the text is only put on the clipboard.
            return Win32Clipboard.SetText(text) ? PasteOutcome.ClipboardOnly : PasteOutcome.Failed;
        }

        // 1) Modifikatoren der Diktat-Tastenkombination freigeben.
        if (!WaitForRelease(AllModifierKeys, 1200))
        {
            ReleaseKeys(AllModifierKeys);
        }

        // 2) Verlässlich zum Zielfenster zurückkehren – und erst dann einfügen.
        if (GetForegroundWindow() != targetHwnd)
        {
            // There are two attempts, with 60 and 90 ms pauses. If both fail, the text is left on
            // the clipboard instead of being pasted into another window.
            ForceForeground(targetHwnd);
            Thread.Sleep(60);
            if (GetForegroundWindow() != targetHwnd)
            {
                ForceForeground(targetHwnd); // zweiter Versuch nach kurzer Pause
                Thread.Sleep(90);
            }
            if (GetForegroundWindow() != targetHwnd)
            {
                Log.Warn("Zielfenster konnte nicht in den Vordergrund geholt werden – Ergebnis bleibt im Clipboard.");
                return Win32Clipboard.SetText(text) ? PasteOutcome.ClipboardOnly : PasteOutcome.Failed;
            }
        }

        // 3) Text in die Zwischenablage legen, einfügen,
        //    anschließend die alte Zwischenablage wiederherstellen.
        var doRestore = !keepInClipboard && settings.RestoreClipboardAfterPaste;
        // This must be read before SetText below overwrites the clipboard.
        var backup = doRestore ? Win32Clipboard.GetText() : null;
        var backupWasEmpty = doRestore && backup is null && Win32Clipboard.IsEmpty;

        if (!Win32Clipboard.SetText(text))
        {
            return PasteOutcome.Failed;
        }
        // This is taken right after our own write, so the delayed restore below only proceeds if
        // nothing has written to the clipboard since. The paste itself only reads the clipboard.
        var sequenceAfterSet = Win32Clipboard.SequenceNumber;

        Thread.Sleep(30);
        if (!SendChord(VK_CONTROL, VK_V, extended: false))
        {
            // The text is already on the clipboard and no restore is scheduled, so it stays there.
            return PasteOutcome.ClipboardOnly;
        }

        // Nothing is restored when the old text equals the pasted text, or when the old content
        // was not text (backup is null but the clipboard was not empty).
        if ((backup is not null && backup != text) || backupWasEmpty)
        {
            // The target reads the clipboard when it processes Ctrl+V, which can be after
            // SendInput returns. The delay is kept between 350 and 5000 ms so the old content is
            // not put back too early.
            var delay = Math.Clamp(settings.ClipboardRestoreDelayMs, 350, 5000);
            // This runs unawaited, so Paste reports Pasted before the old content is back.
            _ = Task.Run(async () =>
            {
                await Task.Delay(delay).ConfigureAwait(false);
                // Wurde die Zwischenablage inzwischen von etwas anderem geändert (Nutzer, neues Diktat),
                // nichts überschreiben. Erst unmittelbar vor dem Schreiben prüfen.
                if (Win32Clipboard.SequenceNumber != sequenceAfterSet)
                {
                    return;
                }
                if (backup is not null)
                {
                    Win32Clipboard.SetText(backup, transient: true);
                }
                else
                {
                    Win32Clipboard.Clear();
                }
            });
        }

        return PasteOutcome.Pasted;
    }

    public static bool CopyToClipboard(string text) => Win32Clipboard.SetText(text);

    private static bool WaitForRelease(int[] keys, int maxMs)
    {
        // This checks at 0, 10, … up to maxMs; 350 gives 36 checks, about 360 ms.
        for (var t = 0; t <= maxMs; t += 10)
        {
            if (!keys.Any(IsKeyDown))
            {
                return true;
            }
            Thread.Sleep(10);
        }
        return false;
    }

    private static void ReleaseKeys(int[] keys)
    {
        var inputs = keys
            .Where(IsKeyDown)
            .Select(vk => KeyInput((ushort)vk, keyUp: true,
                extended: vk is VK_RMENU or VK_LWIN or VK_RWIN or VK_RCONTROL))
            .ToArray();
        if (inputs.Length == 0)
        {
            return;
        }
        _ = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        Thread.Sleep(15);
    }

    private static bool SendChord(ushort modifier, ushort key, bool extended)
    {
        INPUT[] inputs;
        // If the user still holds this modifier, only the key is sent. Injecting a press and
        // release of the modifier here would report the user's held key as up.
        if (IsKeyDown(modifier))
        {
            inputs =
            [
                KeyInput(key, keyUp: false, extended),
                KeyInput(key, keyUp: true, extended)
            ];
        }
        else
        {
            inputs =
            [
                KeyInput(modifier, keyUp: false, extended: false),
                KeyInput(key, keyUp: false, extended),
                KeyInput(key, keyUp: true, extended),
                KeyInput(modifier, keyUp: true, extended: false)
            ];
        }
        var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        // Fewer events sent than queued means input was blocked partway, and the caller treats
        // this as a failure.
        if (sent != inputs.Length)
        {
            Log.Warn($"SendInput hat nur {sent}/{inputs.Length} Ereignisse gesendet (Fehler {Marshal.GetLastWin32Error()}).");
            return false;
        }
        return true;
    }

    private static INPUT KeyInput(ushort vk, bool keyUp, bool extended)
    {
        var flags = 0U;
        if (keyUp) flags |= KEYEVENTF_KEYUP;
        if (extended) flags |= KEYEVENTF_EXTENDEDKEY;
        return new INPUT
        {
            type = INPUT_KEYBOARD,
            U = new InputUnion
            {
                ki = new KEYBDINPUT
                {
                    wVk = vk,
                    wScan = (ushort)MapVirtualKey(vk, 0U),
                    dwFlags = flags
                }
            }
        };
    }

    /// <summary>Fenster existiert und beantwortet Nachrichten innerhalb kurzer Zeit.</summary>
    private static bool IsResponsive(IntPtr hwnd)
    {
        if (!IsWindow(hwnd) || IsHungAppWindow(hwnd))
        {
            return false;
        }
        const uint SMTO_ABORTIFHUNG = 0x0002;
        // WM_NULL has no effect in the target. A zero result means the 250 ms timeout ran out or
        // the call failed.
        return SendMessageTimeout(hwnd, 0x0000 /*WM_NULL*/, IntPtr.Zero, IntPtr.Zero,
                   SMTO_ABORTIFHUNG, 250, out _) != IntPtr.Zero;
    }

    private static void ForceForeground(IntPtr hwnd)
    {
        if (IsIconic(hwnd))
        {
            // This is SW_RESTORE, so a minimized window is restored before it is brought forward.
            ShowWindow(hwnd, 9); // SW_RESTORE
        }
        // Der einfache Aufruf zuerst.
        if (SetForegroundWindow(hwnd) && GetForegroundWindow() == hwnd)
        {
            return;
        }
        // Die Vordergrund-Sperre von Windows lässt sich per AttachThreadInput oft umgehen.
        // Aber nur, wenn beide Fenster überhaupt reagieren – sonst friert unser eigener
        // UI-Thread an einem unterbrochenen Zielfenster ein.
        var foreground = GetForegroundWindow();
        // A zero foreground window is accepted. Only a window that exists but does not respond
        // stops the attempt.
        if (!IsResponsive(hwnd) || (foreground != IntPtr.Zero && !IsResponsive(foreground)))
        {
            Log.Warn("Fokuswechsel übersprungen: Ziel- oder Vordergrundfenster reagiert nicht.");
            return;
        }
        var current = GetCurrentThreadId();
        var foregroundThread = GetWindowThreadProcessId(foreground, out _);
        var targetThread = GetWindowThreadProcessId(hwnd, out _);
        var attachedForeground = foregroundThread != 0 && foregroundThread != current
                                 && AttachThreadInput(current, foregroundThread, true);
        // This is skipped when the target shares the foreground thread, so no thread is attached
        // twice. Both threads are detached in reverse order in finally.
        var attachedTarget = targetThread != 0 && targetThread != current && targetThread != foregroundThread
                             && AttachThreadInput(current, targetThread, true);
        try
        {
            BringWindowToTop(hwnd);
            SetForegroundWindow(hwnd);
        }
        finally
        {
            if (attachedTarget) AttachThreadInput(current, targetThread, false);
            if (attachedForeground) AttachThreadInput(current, foregroundThread, false);
        }
    }
}
