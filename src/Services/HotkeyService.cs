/*
 * Registers a configurable global toggle hotkey, and on request a global Escape hotkey, through
 * the Win32 RegisterHotKey API. The target is a hidden message-only window whose hook turns
 * WM_HOTKEY messages into the TogglePressed or EscapePressed events. TryResolve and
 * IsValidCombination turn a HotkeyDefinition into modifier flags and a virtual-key code, and
 * reject unusable combinations before any registration is touched. TryRegister replaces the toggle
 * registration and falls back to the previous hotkey if the new one fails. Suspend and Resume
 * release and restore the toggle without forgetting it. The two registered flags track live
 * registrations, so unregister calls are made only for hotkeys that are actually held.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using SpeakLord.Infrastructure;
using SpeakLord.Models;

namespace SpeakLord.Services;

/// <summary>
/// Globaler Toggle-Hotkey (konfigurierbar) per RegisterHotKey — nutzt bewusst keine
/// Low-Level-Hooks. ESC ist kein Dauer-Hotkey: Er wird nur während einer laufenden
/// Aufnahme/Transkription registriert, um andere Anwendungen nicht dauerhaft zu stören.
/// Die Registrierung läuft auf einem unsichtbaren Message-Only-Fenster im UI-Thread und kann
/// jederzeit umgehängt werden.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    /// <summary>
    /// WndProc compares these ids with the wParam of WM_HOTKEY, so the two values must differ for
    /// toggle and Escape to be told apart.
    /// </summary>
    private const int ToggleId = 0xB001;
    private const int EscapeId = 0xB002;

    private readonly HwndSource _source;
    /// <summary>
    /// This is the last successfully registered definition. It stays set while suspended, which
    /// lets Resume register it again.
    /// </summary>
    private HotkeyDefinition? _current;
    private bool _toggleRegistered;
    private bool _escapeRegistered;
    /// <summary>
    /// This is set by Suspend and cleared by Resume or by any successful TryRegister.
    /// </summary>
    private bool _suspended;

    public HotkeyService()
    {
        // With HWND_MESSAGE as parent the window is message-only. It is never shown but still
        // receives the WM_HOTKEY messages posted to its handle.
        var parameters = new HwndSourceParameters("SpeakLord.HotkeySink")
        {
            ParentWindow = NativeMethods.HWND_MESSAGE,
            WindowStyle = 0,
            Width = 0,
            Height = 0,
        };
        _source = new HwndSource(parameters);
        _source.AddHook(WndProc);
    }

    public event Action? TogglePressed;
    public event Action? EscapePressed;

    public HotkeyDefinition? Current => _current;

    /// <summary>Registriert <paramref name="hotkey"/> als Toggle-Hotkey (ersetzt den bisherigen).</summary>
    public bool TryRegister(HotkeyDefinition hotkey, out string error)
    {
        error = string.Empty;
        // Resolving first means an invalid definition returns false while the current registration
        // stays untouched.
        if (!TryResolve(hotkey, out uint modifiers, out uint vk, out error))
            return false;

        // The previous definition is captured before unregistering so it can be registered again
        // if the new combination is refused.
        var previous = _current;
        UnregisterToggle();

        // MOD_NOREPEAT stops a held key from producing repeated WM_HOTKEY messages, so one press
        // toggles once.
        uint flags = modifiers | NativeMethods.MOD_NOREPEAT;
        if (NativeMethods.RegisterHotKey(_source.Handle, ToggleId, flags, vk))
        {
            _toggleRegistered = true;
            _current = hotkey.Clone();
            // A successful registration also ends a suspension.
            _suspended = false;
            Log.Info($"Hotkey registriert: {hotkey}");
            return true;
        }

        int lastError = Marshal.GetLastWin32Error();
        // ERROR_HOTKEY_ALREADY_REGISTERED gets its own message. Any other code is described with
        // the system text from Win32Exception.
        error = lastError == NativeMethods.ERROR_HOTKEY_ALREADY_REGISTERED
            ? $"„{hotkey}“ wird bereits von einer anderen Anwendung verwendet."
            : $"„{hotkey}“ konnte nicht registriert werden ({new Win32Exception(lastError).Message}).";
        Log.Warn(error);

        // Alten Hotkey wiederherstellen, damit die App bedienbar bleibt.
        if (previous is not null && TryResolve(previous, out uint prevMods, out uint prevVk, out _)
            && NativeMethods.RegisterHotKey(_source.Handle, ToggleId, prevMods | NativeMethods.MOD_NOREPEAT, prevVk))
        {
            // If this restore also fails, no toggle is registered, while _current still names the
            // old definition.
            _toggleRegistered = true;
            _current = previous;
        }
        // This returns false even when the old hotkey was restored. The error describes the
        // rejected new combination.
        return false;
    }

    /// <summary>Gibt den Hotkey frei (z. B. während der Einrichtung oder in einer anderen App).</summary>
    public void Suspend()
    {
        if (_suspended) return;
        UnregisterToggle();
        _suspended = true;
    }

    public void Resume()
    {
        if (!_suspended) return;
        _suspended = false;
        // This goes through TryRegister with its result discarded. If the combination was taken by
        // another application meanwhile, the toggle silently stays unregistered.
        if (_current is not null && !_toggleRegistered)
            TryRegister(_current, out _);
    }

    /// <summary>ESC nur während einer aktiven Diktier-/Transkriptionsphase registrieren.</summary>
    public void SetEscapeActive(bool active)
    {
        // The flag holds the result of RegisterHotKey, so after a failed activation a later call
        // with true tries again.
        if (active == _escapeRegistered) return;
        if (active)
        {
            _escapeRegistered = NativeMethods.RegisterHotKey(
                _source.Handle, EscapeId, NativeMethods.MOD_NOREPEAT, NativeMethods.VK_ESCAPE);
            if (!_escapeRegistered)
                Log.Warn("ESC konnte nicht als globaler Abbruch-Hotkey registriert werden.");
        }
        else
        {
            NativeMethods.UnregisterHotKey(_source.Handle, EscapeId);
            _escapeRegistered = false;
        }
    }

    /// <summary>Übersetzt einen <see cref="HotkeyDefinition"/> in Win32-Modifier/virtual-key-Code.</summary>
    public static bool TryResolve(HotkeyDefinition hotkey, out uint modifiers, out uint vk, out string error)
    {
        modifiers = 0;
        vk = 0;
        error = string.Empty;

        // The name is parsed case-insensitively against the WPF Key enum, so "f9" gives Key.F9.
        // Key.None is refused.
        if (!Enum.TryParse(hotkey.Key, ignoreCase: true, out Key key) || key == Key.None)
        {
            error = $"Unbekannte Taste „{hotkey.Key}“.";
            return false;
        }

        vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        // KeyInterop returns 0 for keys that have no virtual-key code.
        if (vk == 0)
        {
            error = $"Die Taste „{HotkeyDefinition.DisplayKey(hotkey.Key)}“ kann nicht in einer Tastenkombination verwendet werden.";
            return false;
        }

        if (hotkey.Ctrl) modifiers |= NativeMethods.MOD_CONTROL;
        if (hotkey.Shift) modifiers |= NativeMethods.MOD_SHIFT;
        if (hotkey.Alt) modifiers |= NativeMethods.MOD_ALT;
        if (hotkey.Win) modifiers |= NativeMethods.MOD_WIN;

        if (!IsValidCombination(hotkey, key, out error))
            return false;
        return true;
    }

    /// <summary>Prüft, dass die Kombination eine normale Taste nutzt und Strg/Alt/Win oder eine Sondertaste wie F1–F24 enthält.</summary>
    public static bool IsValidCombination(HotkeyDefinition hotkey, Key key, out string error)
    {
        error = string.Empty;
        // ESC (globaler Abbruch) und die reinen Umschalttasten sind als Toggle ungeeignet.
        if (key is Key.Escape or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System)
        {
            error = "Bitte eine Kombination mit einer normalen Taste wählen (ESC ist für den Abbruch reserviert).";
            return false;
        }
        // Shift alone does not count. Shift+A is rejected, Ctrl+Shift+A is accepted, and F9 with
        // no modifier passes as a function key.
        bool hasModifier = hotkey.Ctrl || hotkey.Alt || hotkey.Win;
        bool isFunction = key is >= Key.F1 and <= Key.F24 or Key.Scroll or Key.Pause or Key.PrintScreen;
        if (!hasModifier && !isFunction)
        {
            error = "Die Tastenkombination benötigt Strg, Alt oder Win (oder eine Funktionstaste F1–F24).";
            return false;
        }
        return true;
    }

    private void UnregisterToggle()
    {
        if (!_toggleRegistered) return;
        NativeMethods.UnregisterHotKey(_source.Handle, ToggleId);
        _toggleRegistered = false;
    }

    /// <summary>
    /// This returns zero for every message. The handled flag is set only for the two known ids, so
    /// other messages pass on.
    /// </summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_HOTKEY)
        {
            // wParam carries the id that was given to RegisterHotKey.
            int id = wParam.ToInt32();
            switch (id)
            {
                case ToggleId:
                    handled = true;
                    TogglePressed?.Invoke();
                    break;
                case EscapeId:
                    handled = true;
                    EscapePressed?.Invoke();
                    break;
            }
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        // Both hotkeys are unregistered while the window handle still exists, before the hook is
        // removed and the source is disposed.
        UnregisterToggle();
        SetEscapeActive(false);
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }
}
