using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SpeakLord.Models;
using SpeakLord.Services;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace SpeakLord.Views.Controls;

/// <summary>
/// Shows the hotkey; a click starts recording a new one. The next key with its modifiers is
/// checked and handed to <see cref="HotkeyCaptured"/>, which registers it and says whether it
/// took. Esc or leaving the field ends recording and keeps the old combination.
/// </summary>
public sealed class HotkeyRecorder : Button
{
    private HotkeyDefinition _hotkey = new();
    private bool _recording;

    static HotkeyRecorder()
    {
        // Looks like any button.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(HotkeyRecorder), new FrameworkPropertyMetadata(typeof(Button)));
    }

    public HotkeyRecorder() => Content = _hotkey.ToString();

    /// <summary>True while recording, false when it ends.</summary>
    public event Action<bool>? RecordingChanged;

    /// <summary>Gets a valid combination; returns whether it was taken.</summary>
    public event Func<HotkeyDefinition, bool>? HotkeyCaptured;

    /// <summary>Why a pressed combination cannot be used.</summary>
    public event Action<string>? ValidationFailed;

    public HotkeyDefinition Hotkey
    {
        get => _hotkey;
        set
        {
            _hotkey = value.Clone();
            if (!_recording) Content = _hotkey.ToString();
        }
    }

    protected override void OnClick()
    {
        base.OnClick();
        if (_recording) return;
        _recording = true;
        Content = "Tastenkombination drücken… (Esc bricht ab)";
        Focus();
        RecordingChanged?.Invoke(true);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (!_recording)
        {
            base.OnPreviewKeyDown(e);
            return;
        }
        e.Handled = true;
        // Alt combinations arrive as Key.System with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        if (key == Key.Escape && modifiers == ModifierKeys.None)
        {
            StopRecording();
            return;
        }
        // A modifier on its own waits for the key that completes the combination.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift
            or Key.RightShift or Key.LWin or Key.RWin)
            return;

        var hotkey = new HotkeyDefinition
        {
            Key = key.ToString(),
            Ctrl = modifiers.HasFlag(ModifierKeys.Control),
            Shift = modifiers.HasFlag(ModifierKeys.Shift),
            Alt = modifiers.HasFlag(ModifierKeys.Alt),
            Win = modifiers.HasFlag(ModifierKeys.Windows),
        };
        // An unusable combination keeps recording, so the next try follows directly.
        if (!HotkeyService.IsValidCombination(hotkey, key, out var error))
        {
            ValidationFailed?.Invoke(error);
            return;
        }
        // Recording ends first, so the old hotkey is active again before the new one replaces it.
        StopRecording();
        if (HotkeyCaptured?.Invoke(hotkey) == true) Hotkey = hotkey;
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        if (_recording) StopRecording();
    }

    private void StopRecording()
    {
        _recording = false;
        Content = _hotkey.ToString();
        RecordingChanged?.Invoke(false);
    }
}
