using System.Text;

namespace GaldaVio.Automation;

/// <summary>
/// One step of a walkthrough's help article while it is planned: the moment its picture is taken
/// from, what it touched, and its note as a run of plain and strong parts. Later typing, a closing
/// key or more scrolling can fold into it, which is why LastAction and FrameAt move on.
/// </summary>
internal sealed class ArticleStep(string action, long frameAt)
{
    private readonly List<(string Text, bool Strong)> _parts = [];

    public string Action { get; } = action;

    /// <summary>The last action folded into this step, first the step's own.</summary>
    public string LastAction { get; set; } = action;

    /// <summary>The moment of the recording, in 100-nanosecond ticks, the picture is taken from.</summary>
    public long FrameAt { get; set; } = frameAt;

    public string? Caption { get; init; }

    /// <summary>What the step touched, in desktop pixels; null for a key or a scroll.</summary>
    public AutomationRect? Target { get; init; }

    /// <summary>Where a drag dropped, relative to the window.</summary>
    public WalkthroughPoint? DropAt { get; init; }

    /// <summary>The direction of a scroll run: -1 up, 1 down, 0 for any other step.</summary>
    public int Scroll { get; set; }

    public IReadOnlyList<(string Text, bool Strong)> Parts => _parts;

    /// <summary>The note as plain text, for alternative text and comparisons.</summary>
    public string Plain
    {
        get
        {
            var plain = new StringBuilder();
            foreach (var (text, _) in _parts)
            {
                plain.Append(text);
            }

            return plain.ToString();
        }
    }

    public void Add(string text, bool strong) => _parts.Add((text, strong));
}
