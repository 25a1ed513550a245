namespace SpeakLord.Models;

/// <summary>
/// The global recording hotkey: a WPF <c>Key</c> name plus modifiers. The default is Strg+Alt+Leertaste.
/// </summary>
public sealed class HotkeyDefinition
{
    public string Key { get; set; } = "Space";
    public bool Ctrl { get; set; } = true;
    public bool Shift { get; set; }
    public bool Alt { get; set; } = true;
    public bool Win { get; set; }

    public HotkeyDefinition Clone() => (HotkeyDefinition)MemberwiseClone();

    /// <summary>German label of a key name, e.g. "Leertaste" for Space or "5" for D5.</summary>
    public static string DisplayKey(string key) => key switch
    {
        "Space" => "Leertaste",
        "Return" or "Enter" => "Eingabe",
        "Back" => "Rücktaste",
        "Insert" => "Einfg",
        "Delete" => "Entf",
        "Home" => "Pos1",
        "End" => "Ende",
        "PageUp" or "Prior" => "Bild auf",
        "PageDown" or "Next" => "Bild ab",
        "Up" => "Pfeil auf",
        "Down" => "Pfeil ab",
        "Left" => "Pfeil links",
        "Right" => "Pfeil rechts",
        "Pause" => "Pause",
        "Scroll" => "Rollen",
        "PrintScreen" or "Snapshot" => "Druck",
        ['D', >= '0' and <= '9'] => key[1..],
        ['N', 'u', 'm', 'P', 'a', 'd', >= '0' and <= '9'] => "Num " + key[6..],
        _ => key,
    };

    /// <summary>The text users see, e.g. "Strg+Alt+Leertaste".</summary>
    public override string ToString()
    {
        var parts = new List<string>();
        if (Ctrl) parts.Add("Strg");
        if (Shift) parts.Add("Umschalt");
        if (Alt) parts.Add("Alt");
        if (Win) parts.Add("Win");
        parts.Add(DisplayKey(Key));
        return string.Join("+", parts);
    }
}
