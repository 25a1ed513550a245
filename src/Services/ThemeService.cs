using System;
using System.Windows;
using Microsoft.Win32;
using SpeakLord.Infrastructure;
using SpeakLord.Models;

namespace SpeakLord.Services;

/// <summary>
/// Toggles the runtime-switchable light/dark resource dictionary. In "System" mode it mirrors
/// the Windows app theme, and reacts when the user changes it.
/// </summary>
public static class ThemeService
{
    /// <summary>
    /// This key holds both AppsUseLightTheme and SystemUsesLightTheme; each is a DWORD where 0
    /// means dark.
    /// </summary>
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    // Pack-URI form: relative resource refs resolve against this dictionary's own source once
    // it is parsed standalone, instead of failing to resolve inside the merged Application tree.
    private const string LightUri = "pack://application:,,,/SpeakLord;component/Themes/Light.xaml";
    private const string DarkUri = "pack://application:,,,/SpeakLord;component/Themes/Dark.xaml";

    // DWMWA_USE_IMMERSIVE_DARK_MODE and DWMWA_CAPTION_COLOR.
    private const int DwmUseImmersiveDarkMode = 20;
    private const int DwmCaptionColor = 35;

    private static ResourceDictionary? _light;
    private static ResourceDictionary? _dark;

    // Supplies the persisted AppTheme so Apply() can be re-run on every system preference change.
    private static Func<AppTheme>? _current;

    private static System.Windows.Threading.DispatcherTimer? _debounce;
    private static bool _watching;

    /// <summary>True when the application theme currently in effect is the light one.</summary>
    public static bool IsLight { get; private set; }

    /// <summary>True when the Windows taskbar/shell theme is light.</summary>
    public static bool TaskbarIsLight { get; private set; }

    /// <summary>Fires when <see cref="IsLight"/> changes; the bool is the new value.</summary>
    public static event Action<bool>? AppThemeChanged;

    /// <summary>Fires when the taskbar theme changes; the bool is the new taskbar <see cref="TaskbarIsLight"/> value.</summary>
    public static event Action<bool>? TaskbarThemeChanged;

    /// <summary>Whether <paramref name="theme"/> resolves to light, given the current app-theme preference.</summary>
    /// <param name="theme">The theme to resolve; <see cref="AppTheme.System"/> defers to <paramref name="appsUseLight"/>.</param>
    /// <param name="appsUseLight">The resolved "App Mode" preference, e.g. from <see cref="AppsUseLightTheme"/>.</param>
    internal static bool ResolveLight(AppTheme theme, bool appsUseLight) => theme switch
    {
        AppTheme.Light => true,
        AppTheme.Dark => false,
        _ => appsUseLight,
    };

    /// <summary>Reads the resolved "App Mode" preference (AppsUseLightTheme).</summary>
    public static bool AppsUseLightTheme() => ReadPersonalize("AppsUseLightTheme", fallback: true);

    /// <summary>Reads the Windows taskbar/shell theme (SystemUsesLightTheme — a separate value under the same key).</summary>
    public static bool SystemUsesLightTheme() => ReadPersonalize("SystemUsesLightTheme", fallback: false);

    private static bool ReadPersonalize(string name, bool fallback)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // Only an int (DWORD) value counts. A missing key, a missing value or any other type
            // yields the fallback, which is light for apps but dark for the taskbar.
            return key?.GetValue(name) is int v ? v != 0 : fallback;
        }
        catch (Exception)
        {
            // No readable key.
            return fallback;
        }
    }

    /// <summary>
    /// Applies the current theme and subscribes to <see cref="SystemEvents.UserPreferenceChanged"/>.
    /// Subscription is one-time per process; the <paramref name="current"/> callback gives the
    /// persisted preference to re-resolve from.
    /// </summary>
    /// <param name="current">Supplies the persisted theme so <see cref="Apply"/> can be re-run on every system preference change.</param>
    public static void Start(Func<AppTheme> current)
    {
        _current = current;
        TaskbarIsLight = SystemUsesLightTheme();
        Apply(current());
        // Start may run again: it re-reads and re-applies each time, but this flag keeps the
        // handler from being subscribed twice, which would run every re-check twice.
        if (_watching)
        {
            return;
        }

        _watching = true;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    /// <summary>Unsubscribes from <see cref="SystemEvents"/> and cancels any pending debounce. No-op if never started.</summary>
    public static void Stop()
    {
        if (!_watching)
        {
            return;
        }

        _watching = false;
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        // The timer is kept rather than cleared, so a later Start reuses it. Stopping it here
        // cancels a re-check that is still pending.
        _debounce?.Stop();
    }

    /// <summary>
    /// Swaps the active light/dark <see cref="ResourceDictionary"/> for <paramref name="theme"/>,
    /// replacing whichever Light.xaml/Dark.xaml is currently merged (by identity), or appending one
    /// after the application's own XAML when neither is present yet. No-op outside a running app.
    /// </summary>
    /// <param name="theme">The theme to resolve and load; <see cref="AppTheme.System"/> follows the Windows app theme.</param>
    public static void Apply(AppTheme theme)
    {
        var app = Application.Current;
        if (app == null)
        {
            return;
        }

        var light = ResolveLight(theme, AppsUseLightTheme());
        var merged = app.Resources.MergedDictionaries;

        var idx = -1;
        for (var i = 0; i < merged.Count; i++)
        {
            // Inline dictionaries have no Source and become an empty string, which never matches.
            // Only the first themed dictionary found is replaced.
            var src = merged[i].Source?.OriginalString ?? string.Empty;
            if (src.EndsWith("Themes/Dark.xaml", StringComparison.OrdinalIgnoreCase)
                || src.EndsWith("Themes/Light.xaml", StringComparison.OrdinalIgnoreCase))
            {
                idx = i;
                break;
            }
        }

        // The cached instances make a later toggle a reference swap instead of a XAML re-parse.
        // They also make the ReferenceEquals check below a no-op when the theme did not change.
        var replacement = light
            ? _light ??= new ResourceDictionary { Source = new Uri(LightUri, UriKind.Absolute) }
            : _dark ??= new ResourceDictionary { Source = new Uri(DarkUri, UriKind.Absolute) };

        // Computed before IsLight is overwritten. IsLight starts false, so a first Apply that
        // resolves to dark raises no AppThemeChanged and logs nothing.
        var changed = IsLight != light;
        if (idx < 0)
        {
            // No theme dictionary is merged yet. Index 1 puts it right after the first
            // (application) dictionary, or at 0 when the list is empty.
            merged.Insert(Math.Min(1, merged.Count), replacement);
        }
        else if (!ReferenceEquals(merged[idx], replacement))
        {
            // Keep the boot-time original cached when this is the first swap, so a later flip back
            // to that initial theme reuses it instead of re-parsing the XAML.
            var previous = merged[idx];
            if (previous.Source?.OriginalString.EndsWith("Light.xaml", StringComparison.OrdinalIgnoreCase) == true)
            {
                _light ??= previous;
            }
            else
            {
                _dark ??= previous;
            }

            merged[idx] = replacement;
        }

        IsLight = light;
        if (changed)
        {
            Log.Info($"Farbschema: {(light ? "hell" : "dunkel")}{(theme == AppTheme.System ? " (wie Windows)." : ".")}");
            AppThemeChanged?.Invoke(light);
        }
    }

    private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Theme switches arrive as General, Color or VisualStyle notifications; everything else is ignored.
        if (e.Category != UserPreferenceCategory.General
            && e.Category != UserPreferenceCategory.Color
            && e.Category != UserPreferenceCategory.VisualStyle)
        {
            return;
        }

        // After shutdown there is no dispatcher to marshal to, so the notification is dropped.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        // The shell fires repeatedly — debounced to a single re-check on the UI thread.
        _ = dispatcher.BeginInvoke(new Action(() =>
        {
            // Created lazily on the UI thread. Every qualifying notification restarts the 300 ms
            // wait, so a burst produces one Reevaluate 300 ms after the last event. The tick stops
            // the timer so it fires only once.
            _debounce ??= new System.Windows.Threading.DispatcherTimer(
                TimeSpan.FromMilliseconds(300), System.Windows.Threading.DispatcherPriority.Background,
                (_, _) => { _debounce!.Stop(); Reevaluate(); },
                dispatcher);

            _debounce.Stop();
            _debounce.Start();
        }));
    }

    private static void Reevaluate()
    {
        var taskbarLight = SystemUsesLightTheme();
        // TaskbarThemeChanged is raised only on an actual flip, not on every notification.
        if (taskbarLight != TaskbarIsLight)
        {
            TaskbarIsLight = taskbarLight;
            TaskbarThemeChanged?.Invoke(taskbarLight);
        }

        // Re-run whenever the shell fires, not only on a taskbar flip: the app-mode preference
        // can change on its own. Explicit Light/Dark resolve to the same value and change nothing.
        if (_current != null)
        {
            Apply(_current());
        }
    }

    /// <summary>Darkens/lightens the native title bar to match the app theme.</summary>
    /// <param name="window">The window whose non-client area is being recoloured.</param>
    public static void ApplyTitleBar(Window window)
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // The handle stays zero until the native window exists; the title bar is then left
        // unchanged.
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        // The attribute expects a BOOL: 1 asks for a dark title bar, 0 for a light one.
        var dark = IsLight ? 0 : 1;
        NativeMethods.DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkMode, ref dark, sizeof(int));

        // The caption colour is set only when BgBrush resolves to a solid brush; otherwise only
        // the dark-mode flag applies.
        if (window.TryFindResource("BgBrush") is System.Windows.Media.SolidColorBrush bg)
        {
            var caption = bg.Color;
            // Worked example: R=0x20, G=0x40, B=0x60 gives 0x00604020.
            var colorRef = caption.R | (caption.G << 8) | (caption.B << 16); // COLORREF is 0x00BBGGRR
            NativeMethods.DwmSetWindowAttribute(hwnd, DwmCaptionColor, ref colorRef, sizeof(uint));
        }
    }
}
