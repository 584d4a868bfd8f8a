/*
 * Turns Windows virtual-key codes and modifier flags into display text. The Modifiers table fixes
 * the order in which held modifiers are written and gives each a label, a lowercase form and a
 * symbol. MainKey names a non-modifier key, and Compact joins both into one string.
 */
namespace GaldaVio.Core;

internal static class RecordingKeyLabels
{
    /// <summary>
    /// Order in this array, not flag value, sets label order in Compact output: Ctrl, Shift, Alt,
    /// Win.
    /// </summary>
    public static readonly (RecordingOverlayKeyModifiers Flag, string Label, string Ascii, string Symbol)[] Modifiers =
    [
        (RecordingOverlayKeyModifiers.Control, "Ctrl", "ctrl", "⌃"),
        (RecordingOverlayKeyModifiers.Shift, "Shift", "shift", "⇧"),
        (RecordingOverlayKeyModifiers.Alt, "Alt", "alt", "⌥"),
        (RecordingOverlayKeyModifiers.Windows, "Win", "win", "⊞")
    ];

    public static (string Label, string? Symbol) MainKey(int virtualKey)
    {
        // Letter and digit codes equal their ASCII characters, so 65 becomes "A" and 48 becomes
        // "0"; 112 to 135 map to F1 through F24, and 96 to 105 become "Num 0" to "Num 9".
        if (virtualKey is >= 65 and <= 90 || virtualKey is >= 48 and <= 57) return (((char)virtualKey).ToString(), null);
        if (virtualKey >= 112 && virtualKey <= 135) return ($"F{virtualKey - 111}", null);
        if (virtualKey >= 96 && virtualKey <= 105) return ($"Num {virtualKey - 96}", null);
        // Only Backspace, Tab and Enter carry a symbol; an unlisted code gives an empty label,
        // which Compact leaves out.
        return virtualKey switch
        {
            8 => ("Backspace", "⌫"),
            9 => ("Tab", "⇥"),
            13 => ("Enter", "⏎"),
            19 => ("Pause", null),
            20 => ("Caps Lock", null),
            27 => ("Esc", null),
            32 => ("Space", null),
            33 => ("Page Up", null),
            34 => ("Page Down", null),
            35 => ("End", null),
            36 => ("Home", null),
            37 => ("←", null),
            38 => ("↑", null),
            39 => ("→", null),
            40 => ("↓", null),
            44 => ("Print Screen", null),
            45 => ("Insert", null),
            46 => ("Delete", null),
            93 => ("Menu", null),
            106 => ("*", null),
            107 => ("+", null),
            109 => ("-", null),
            110 => (".", null),
            111 => ("/", null),
            186 => (";", null),
            187 => ("=", null),
            188 => (",", null),
            189 => ("-", null),
            190 => (".", null),
            191 => ("/", null),
            192 => ("`", null),
            219 => ("[", null),
            220 => ("\\", null),
            221 => ("]", null),
            222 => ("'", null),
            _ => (string.Empty, null)
        };
    }

    /// <summary>
    /// Replaces an arrow glyph from MainKey with its word, e.g. "←" becomes "Left"; any other text
    /// passes through unchanged.
    /// </summary>
    public static string ArrowFallback(string text) => text switch { "←" => "Left", "↑" => "Up", "→" => "Right", "↓" => "Down", _ => text };

    /// <summary>
    /// Example: Control|Shift with code 83 and pressCount 2 gives "Ctrl+Shift+S ×2".
    /// </summary>
    public static string Compact(int virtualKey, RecordingOverlayKeyModifiers modifiers, int pressCount = 1)
    {
        var parts = new List<string>(5);
        foreach (var item in Modifiers) if (modifiers.HasFlag(item.Flag)) parts.Add(item.Label);
        // A modifier key adds no main label, so it shows only if its flag is set; if nothing at
        // all was added the result is "Key".
        if (!RecordingKeystrokeComboBuilder.IsModifierVirtualKey(virtualKey))
        {
            var main = MainKey(virtualKey).Label;
            if (main.Length > 0) parts.Add(main);
        }
        if (parts.Count == 0) parts.Add("Key");
        var combo = string.Join('+', parts);
        return pressCount <= 1 ? combo : $"{combo} ×{pressCount}";
    }
}
