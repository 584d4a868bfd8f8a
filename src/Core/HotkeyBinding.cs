/*
 * Parses a user-typed shortcut such as "ctrl + shift + f5" into a modifier bit mask, a key code
 * and a canonical text form. TryParse splits the text on '+' and offers each token first to
 * TryAddModifier, which sets a flag and records a label once per modifier kind. Any token that is
 * not a modifier goes to TryParseKey, which accepts one letter, digit, function key or
 * PrintScreen. The canonical string lists the modifiers in the order they first appear, followed
 * by the key label, and the no-repeat flag is always set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GaldaVio.Core;

internal readonly record struct HotkeyBinding(uint Modifiers, uint VirtualKey, string Canonical)
{
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModWin = 0x0008;
    private const uint ModNoRepeat = 0x4000;

    public static bool TryParse(string text, out HotkeyBinding binding, out string error)
    {
        binding = default;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "A shortcut cannot be empty.";
            return false;
        }

        // Trimming and dropping empty entries means " Ctrl + A " and "Ctrl++A" both give two
        // tokens; '+' itself can never be bound because it is the separator.
        var tokens = text.Split('+', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        // Two tokens can still both be modifiers; that case is rejected after the loop.
        if (tokens.Length < 2)
        {
            error = "Use at least one modifier plus one key, for example Ctrl+Shift+1.";
            return false;
        }

        // The no-repeat flag is preset, so a non-zero mask alone does not show that a modifier was
        // given; the label list is what counts the real ones.
        uint modifiers = ModNoRepeat;
        var modifierLabels = new List<string>(4);
        uint? virtualKey = null;
        string? keyLabel = null;
        foreach (var token in tokens)
        {
            // Modifiers are tried first, so token order is free: "A+Ctrl" is accepted and becomes
            // "Ctrl+A".
            if (TryAddModifier(token, ref modifiers, modifierLabels))
            {
                continue;
            }

            if (virtualKey.HasValue)
            {
                error = "A shortcut may contain only one non-modifier key.";
                return false;
            }

            if (!TryParseKey(token, out var parsedKey, out var parsedLabel))
            {
                error = $"Unsupported shortcut key '{token}'.";
                return false;
            }

            virtualKey = parsedKey;
            keyLabel = parsedLabel;
        }

        if (!virtualKey.HasValue || modifierLabels.Count == 0)
        {
            error = "Use at least one modifier plus one key.";
            return false;
        }

        // Example: "shift+ctrl+ctrl+f5" gives labels Shift and Ctrl (the repeat is ignored),
        // canonical "Shift+Ctrl+F5", modifiers 0x4000|0x4|0x2 = 0x4006 and key 0x74.
        binding = new HotkeyBinding(modifiers, virtualKey.Value, string.Join('+', modifierLabels.Append(keyLabel!)));
        return true;
    }

    private static bool TryAddModifier(string token, ref uint modifiers, List<string> labels)
    {
        // Lower-casing with the invariant culture keeps the matching the same under any user
        // locale.
        var lower = token.ToLowerInvariant();
        var (flag, label) = lower switch
        {
            "ctrl" or "control" => (ModControl, "Ctrl"),
            "shift" => (ModShift, "Shift"),
            "alt" => (ModAlt, "Alt"),
            "win" or "windows" => (ModWin, "Win"),
            _ => (0u, string.Empty)
        };
        if (flag == 0)
        {
            return false;
        }

        // A repeated modifier is still consumed and returns true, but it adds no second label.
        if ((modifiers & flag) == 0)
        {
            modifiers |= flag;
            labels.Add(label);
        }

        return true;
    }

    private static bool TryParseKey(string token, out uint virtualKey, out string label)
    {
        virtualKey = 0;
        label = string.Empty;

        // The token is upper-cased before the check, so "a" and "A" both become code 65 with label
        // "A".
        if (token.Length == 1 && char.IsAsciiLetterOrDigit(char.ToUpperInvariant(token[0])))
        {
            virtualKey = char.ToUpperInvariant(token[0]);
            label = ((char)virtualKey).ToString();
            return true;
        }

        // A bare "F" fails because the remaining span is empty, and F0 and F25 fall outside the
        // range, so both end up as unsupported keys.
        if (token.StartsWith("F", System.StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(token.AsSpan(1), out var functionKey) &&
            functionKey is >= 1 and <= 24)
        {
            // The function keys are consecutive: F1 is 0x70, F5 is 0x74 and F24 is 0x87.
            virtualKey = (uint)(0x70 + functionKey - 1);
            label = "F" + functionKey.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        // Both spellings give the same canonical label, so they produce equal bindings.
        if (token.Equals("PrintScreen", System.StringComparison.OrdinalIgnoreCase) ||
            token.Equals("PrtSc", System.StringComparison.OrdinalIgnoreCase))
        {
            virtualKey = 0x2C;
            label = "PrintScreen";
            return true;
        }

        return false;
    }
}
