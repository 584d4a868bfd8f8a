/*
 * Maps stored keycap-style and keystroke-animation ids onto known values. Lookups ignore case and
 * return the canonical lowercase constant. Null or unknown ids fall back to Legacy rather than
 * Default, so a missing id gives Flat or Fade, not Glass or Pop.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldaVio.Core;

internal static class RecordingKeycapStyles
{
    public const string Glass = "glass";
    public const string Mechanical = "mechanical";
    public const string Flat = "flat";
    public const string Outline = "outline";
    public const string MacOS = "macos";
    public const string Neon = "neon";

    public const string Default = Glass;
    public const string Legacy = Flat;

    public static IReadOnlyList<(string Id, string DisplayName, string Description)> All { get; } = new[]
    {
        (Glass, "Glass", "Frosted glass keycaps on a soft dark tray"),
        (Mechanical, "Mechanical", "3D mechanical keycaps with depth and shadow"),
        (Flat, "Flat", "Solid dark pills"),
        (Outline, "Outline", "Minimal outlined keys"),
        (MacOS, "Mac", "Clean white macOS-style keys"),
        (Neon, "Neon", "Glowing neon keys on a dark tray"),
    };

    public static string Resolve(string? id)
    {
        if (id is not null)
        {
            var match = All.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault yields a default tuple whose Id is null when nothing matches, so
            // checking Id detects the miss.
            if (match.Id is not null)
                return match.Id;
        }

        return Legacy;
    }

    /// <summary>
    /// Works on the resolved id, so null or unknown input gets Flat's position, 2.
    /// </summary>
    public static int IndexOf(string? id)
    {
        var resolved = Resolve(id);
        for (var i = 0; i < All.Count; i++)
            if (All[i].Id == resolved) return i;
        return 0;
    }
}

internal static class RecordingKeystrokeAnimations
{
    public const string Pop = "pop";
    public const string Slide = "slide";
    public const string Fade = "fade";

    public const string Default = Pop;
    public const string Legacy = Fade;

    public static IReadOnlyList<string> All { get; } = new[] { Pop, Slide, Fade };

    public static string Resolve(string? id)
    {
        if (id is not null)
        {
            // Because the items are strings, a miss leaves match null.
            var match = All.FirstOrDefault(item => string.Equals(item, id, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
                return match;
        }

        // For example, "SLIDE" resolves to "slide", while "bounce" resolves to "fade".
        return Legacy;
    }
}
