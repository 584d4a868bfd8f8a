using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Media;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Diagnostics;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal static class RedactionFillChoices
{
    /// <summary>The fill-style moment: automatic backdrop analysis leads, because it removes the decision entirely.</summary>
    public static object[] Labels { get; } = ["Auto solid", "Auto gradient", "Blur", "Pixelate", "Secure", "Custom solid", "Custom gradient"];
    /// <summary>
    /// Must stay in step with Labels, index for index; the combo index maps straight to a mode.
    /// </summary>
    private static readonly PrivacyMode[] Modes =
        [PrivacyMode.AverageColor, PrivacyMode.GradientColor, PrivacyMode.Blur, PrivacyMode.Pixelate, PrivacyMode.Solid, PrivacyMode.CustomColor, PrivacyMode.CustomGradient];
    /// <summary>
    /// A mode that is not in the list maps to index 0, "Auto solid".
    /// </summary>
    public static int IndexOf(PrivacyMode mode) => Math.Max(0, Array.IndexOf(Modes, mode));
    /// <summary>
    /// Out-of-range indices are clamped, so -1 from an empty combo selection gives the first mode.
    /// </summary>
    public static PrivacyMode At(int index) => Modes[Math.Clamp(index, 0, Modes.Length - 1)];
}

/// <summary>Sensitive Redact's takeover between deciding and backing the frame in. A side record, not an EditorCloseMode: both editor
/// kinds confirm through one path that dispatches only the three owned closes, so a fourth mode would have to answer "what does the
/// editor do with its result" for both. The creator stashes what it observed here, keyed by the frame; the constructor takes it.</summary>
internal static class SensitiveRedactHandoff
{
    /// <summary>
    /// The table is weakly keyed: if a frame is collected before any editor takes its record, the
    /// record goes with it.
    /// </summary>
    private static readonly ConditionalWeakTable<AcquiredFrame, CapturedTextAnalysisResult> Pending = [];
    public static void Request(AcquiredFrame frame, CapturedTextAnalysisResult analysis)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(analysis);
        // A second request for the same frame replaces the first; only the latest analysis is
        // handed on.
        Pending.AddOrUpdate(frame, analysis);
    }

    /// <summary>Consumes on read regardless of Kind: an editor that opens the same frame for another purpose must never inherit a stale record.</summary>
    public static bool TryTake(AcquiredFrame frame, out CapturedTextAnalysisResult analysis)
    {
        if (Pending.TryGetValue(frame, out analysis!))
        {
            Pending.Remove(frame);
            return true;
        }
        // On a miss the out value is NotRun, never null, so callers can use it without checking
        // the bool.
        analysis = CapturedTextAnalysisResult.NotRun;
        return false;
    }
}

internal sealed class AnnotationEditorSessionState(ExportScale outputScale)
{
    public ExportScale OutputScale { get; set; } = outputScale;
    public bool BaseImageSelected { get; set; } = true;
    public string StatusText { get; set; } = string.Empty;
    public EditorTool Tool { get; set; }
    private Guid? _selectedId;
    public Guid? SelectedId
    {
        get => _selectedId;
        set
        {
            // No-op only when the id is unchanged and the set already holds exactly that one id;
            // otherwise a multi-selection collapses to a single id, and SelectionVersion is
            // bumped.
            if (_selectedId == value && _selectedIds.Count == (value is null ? 0 : 1)) return;
            _selectedIds.Clear();
            _selectedId = value;
            if (value is Guid id) _selectedIds.Add(id);
            SelectionVersion++;
        }
    }
    /// <summary>The full selection; <see cref="SelectedId"/> is always its most recent member.</summary>
    private readonly HashSet<Guid> _selectedIds = [];
    public IReadOnlyCollection<Guid> SelectedIds => _selectedIds;
    public int SelectionCount => _selectedIds.Count;
    /// <summary>Bumped on every selection change — a cheap gate for callers whose work scales with
    /// the selection (Diagram's endpoint-handle sets, the bar's font state), instead of them
    /// diffing the id set on each mouse move.</summary>
    public int SelectionVersion { get; private set; }
    public bool IsSelected(Guid id) => _selectedIds.Contains(id);

    /// <summary>Ctrl-click semantics: add, or remove when already selected.</summary>
    public void ToggleSelected(Guid id)
    {
        // Remove returning false means the id was not selected, so it is added and becomes
        // primary. Removing the primary promotes Last(), which on a HashSet is not guaranteed to
        // be the most recently added.
        if (!_selectedIds.Remove(id)) { _selectedIds.Add(id); _selectedId = id; }
        else if (_selectedId == id) _selectedId = _selectedIds.Count > 0 ? _selectedIds.Last() : null;
        SelectionVersion++;
    }
    public void SetSelection(IEnumerable<Guid> ids, Guid? primary)
    {
        _selectedIds.Clear();
        foreach (Guid id in ids) _selectedIds.Add(id);
        // A primary that is not among ids is ignored and an arbitrary member is used instead; an
        // empty id list clears the primary.
        _selectedId = primary is Guid p && _selectedIds.Contains(p) ? p : _selectedIds.Count > 0 ? _selectedIds.Last() : null;
        SelectionVersion++;
    }
    public uint DefaultColorBgra { get; set; } = 0xFFFF5038u;
    public byte DefaultOpacityAlpha { get; set; } = 255;
    public double DefaultStrokeWidth { get; set; } = 3;
    public double DefaultFeatherRadius { get; set; }
    public double DefaultCornerRadius { get; set; }
    public ArrowPresentationStyle DefaultArrowStyle { get; set; }
    public CursorAnnotationShape DefaultCursorShape { get; set; }
    public bool DefaultHandDrawn { get; set; }
    public PrivacyMode DefaultRedactionFillMode { get; set; } = PrivacyMode.GradientColor;
    public int DefaultPrivacyStrength { get; set; } = 12;
    public double DefaultLoupeZoom { get; set; } = 2;
    public double DefaultLoupeChromatic { get; set; } = 0.1;
    public PrivacyMode DefaultPrivacyMode { get; set; }
    public LoupeLensShape DefaultLoupeShape { get; set; }
    public bool DefaultImageBorder { get; set; }
    public bool DefaultImageShadow { get; set; }
    public EditorUndoHistory Undo { get; } = new();
    public EditorUndoHistory Redo { get; } = new();
    public Dictionary<EditorTool, int> ToolUsage { get; } = [];
}
