using System.Drawing;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal readonly record struct AreaDockHit(AreaDockItem Item, int Option);

internal sealed class AreaDock
{
    /// <summary>
    /// Parallel to AspectRatios: the same index gives a choice's label and its ratio, so the two
    /// arrays must keep the same order and length.
    /// </summary>
    private static readonly string[] AspectChoices = ["Free", "1:1", "4:3", "3:2", "16:9", "9:16"];
    private static readonly double?[] AspectRatios =
    [
        null, 1,
        4d / 3,
        3d / 2,
        16d / 9,
        9d / 16
    ];

    private readonly int[] _timers;
    private readonly string[] _timerNames;

    public AreaDock(AreaPickerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        Purpose = options.Purpose;
        ShowsPurpose = options.Purpose != AreaPickerPurpose.Pixels;
        // FindIndex gives -1 when the requested ratio is null or matches no preset within 0.001,
        // and Math.Max turns that into 0 (Free); a requested 1.7778 matches 16:9 at index 4.
        Aspect = Math.Max(0, Array.FindIndex(
            AspectRatios, ratio => ratio.HasValue && options.AspectRatio is double value && Math.Abs(ratio.Value - value) < 0.001));

        // The requested seconds are clamped to 0..60, then merged with the preset steps, with
        // duplicates removed and the list sorted, so IndexOf below always finds them; 7 gives [0,
        // 3, 5, 7, 10] with Timer 3, while 5 gives [0, 3, 5, 10] with Timer 2.
        int selected = Math.Clamp(options.TimerSeconds, 0, 60);
        _timers = [.. new[] { 0, 3, 5, 10, selected }.Distinct().Order()];
        _timerNames = [.. _timers.Select(seconds => seconds == 0 ? "Off" : $"{seconds} s")];
        Timer = Array.IndexOf(_timers, selected);
    }

    public static IReadOnlyList<string> AspectNames => AspectChoices;

    public AreaPickerPurpose Purpose { get; set; }
    /// <summary>
    /// Fixed from the constructor's purpose, so setting Purpose later does not change it.
    /// </summary>
    public bool ShowsPurpose { get; }
    public AreaDockMode Mode { get; set; }
    public int Aspect { get; set; }
    public int Timer { get; set; }
    public AreaDockMenu Menu { get; set; }
    public AreaDockHit Hover { get; set; }
    public bool PrimaryEnabled { get; set; }
    public DisplayDescriptor? Display { get; set; }
    public IReadOnlyList<string> TimerNames => _timerNames;
    public double? AspectRatio => AspectRatios[Aspect];
    public string AspectName => AspectChoices[Aspect];
    public int TimerSeconds => _timers[Timer];
    public string TimerName => _timerNames[Timer];

    public string PrimaryText => Purpose switch
    {
        AreaPickerPurpose.Video => "Record",
        AreaPickerPurpose.Pixels => "Select",
        _ => "Capture"
    };

    public IReadOnlyList<string> MenuNames => Menu == AreaDockMenu.Timer ? _timerNames : AspectChoices;
    public int MenuSelected => Menu == AreaDockMenu.Timer ? Timer : Aspect;

    /// <summary>
    /// Joins the dock state shown here into one string, so equal keys mean equal values for these
    /// fields; Display is not part of it.
    /// </summary>
    public string Key => $"{(int)Purpose}|{(int)Mode}|{Aspect}|{Timer}|{(int)Hover.Item}|{(int)Menu}|{PrimaryEnabled}";

    public string MenuKey =>
        $"{(int)Menu}|{MenuSelected}|{(Hover.Item == AreaDockItem.Option ? Hover.Option : -1)}";
}

internal sealed class AreaDockGeometry
{
    private readonly List<(AreaDockItem Item, Rectangle Bounds)> _items = [];

    public AreaDockGeometry(Rectangle body)
    {
        Body = body;
    }

    public Rectangle Body { get; }

    public void Add(AreaDockItem item, Rectangle bounds)
    {
        _items.Add((item, bounds));
    }

    public Rectangle Bounds(AreaDockItem item)
    {
        // The first added entry for an item wins, and an item never added gives Rectangle.Empty.
        foreach ((AreaDockItem candidate, Rectangle bounds) in _items)
        {
            if (candidate == item)
            {
                return bounds;
            }
        }

        return Rectangle.Empty;
    }

    public AreaDockItem Hit(Point point)
    {
        Rectangle body = Body;
        if (!body.Contains(point))
        {
            return AreaDockItem.None;
        }

        // Items are tested in the order they were added, so where bounds overlap the earlier one
        // is returned; a point inside the body but in no item counts as Panel.
        foreach ((AreaDockItem item, Rectangle bounds) in _items)
        {
            if (bounds.Contains(point))
            {
                return item;
            }
        }

        return AreaDockItem.Panel;
    }
}

internal sealed class AreaDockMenuGeometry
{
    private readonly int _padding;
    private readonly int _rowHeight;
    private readonly int _count;

    public AreaDockMenuGeometry(Rectangle body, int padding, int rowHeight, int count)
    {
        Body = body;
        _padding = padding;
        _rowHeight = rowHeight;
        _count = count;
    }

    public Rectangle Body { get; }

    /// <summary>
    /// Rows stack downward inside the padding; with padding 4 and row height 20, row 2 starts at
    /// Body.Top + 44.
    /// </summary>
    public Rectangle Row(int index) => new(
        Body.Left + _padding,
        Body.Top + _padding + index * _rowHeight,
        Body.Width - _padding * 2,
        _rowHeight);

    public int Hit(Point point)
    {
        if (!Body.Contains(point))
        {
            // -2 means outside the menu, while -1 below means inside it but on padding or below
            // the last row.
            return -2;
        }

        for (int index = 0; index < _count; index++)
        {
            if (Row(index).Contains(point))
            {
                return index;
            }
        }

        return -1;
    }
}
