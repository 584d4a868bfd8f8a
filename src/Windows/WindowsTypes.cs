/*
 * Small shared types for the Windows UI. Enums cover dialogs, area selection and its dock, arrange
 * actions, editor tools, GIF options, glass panes, motion and quick-access slots. Interfaces cover
 * themed controls, glass canvases, motion frames and quick-access popups, plus one COM callback.
 */
using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal enum AppDialogKind
{
    Information,
    Warning,
    Error
}

internal enum AreaAdjust
{
    None,
    Create,
    Move,
    Resize
}

internal enum AreaDockItem
{
    None,
    Panel,
    Photo,
    Video,
    Area,
    Window,
    Screen,
    Aspect,
    Timer,
    Primary,
    Close,
    Option
}

internal enum AreaDockMenu
{
    None,
    Aspect,
    Timer
}

internal enum AreaDockMode
{
    Area,
    Window,
    Screen
}

internal enum AreaLayoutTarget
{
    None,
    Window,
    Display,
    Selection
}

internal enum AreaTargetKind
{
    Window,
    Display
}

internal enum ArrangeAction
{
    Left,
    CenterH,
    Right,
    Top,
    Middle,
    Bottom,
    DistributeH,
    DistributeV
}

internal enum CompositionBusyVariant
{
    Bar,
    Spinner
}

internal enum CompositionProperty
{
    Opacity,
    Offset,
    Scale,
    Rotation
}

internal enum EditorRecoveryKind
{
    Screenshot,
    Recording
}

internal enum EditorTool
{
    Select,
    Crop,
    Rectangle,
    FilledRectangle,
    Ellipse,
    Line,
    Arrow,
    Text,
    Privacy,
    Highlight,
    Counter,
    Draw,
    HighlightText,
    Spotlight,
    Loupe,
    Ruler,
    RedactArea,
    Cursor
}

internal enum GifEdgeMatte
{
    None,
    Light,
    Dark
}

internal enum GifExportPreset
{
    HighQuality,
    SmallerFile
}

internal enum GlassPaneKind
{
    Window,
    Pane,
    Stage,
    Control
}

internal interface IGlassCanvasHandle : IDisposable
{
    void FrameReady();
}

internal interface IMotionFrame
{
    bool Tick(long timestamp);
}

internal interface IQuickAccessPopup
{
    void Complete(CaptureResult result);
}

/// <summary>
/// ComImport with this GUID and an IUnknown base maps the interface to a native COM interface, so
/// the GUID and method order must match the native definition, or calls land in the wrong slots.
/// </summary>
[ComImport]
[Guid("0579154A-2B53-4994-B0D0-E773148EFF85")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ISampleGrabberCallback
{
    /// <summary>
    /// PreserveSig returns the native HRESULT as an int instead of turning failures into
    /// exceptions, so implementations report errors by return code.
    /// </summary>
    [PreserveSig]
    int SampleCB(double sampleTime, nint sample);

    /// <summary>
    /// sample and buffer are raw native pointers, and bufferLength bounds how much of buffer may be
    /// read.
    /// </summary>
    [PreserveSig]
    int BufferCB(double sampleTime, nint buffer, int bufferLength);
}

internal interface IThemedControl
{
    void ApplyTheme(EditorThemePalette theme);
}

internal enum ModernChromeGlyph
{
    Minimize,
    Maximize,
    Close
}

internal enum MotionEasing
{
    Linear,
    Standard,
    Emphasized,
    Spring,
    Calm
}

internal enum MotionLevel
{
    Off,
    Reduced,
    Full
}

internal enum QuickAccessSlot
{
    Close,
    Pin,
    Copy,
    Save,
    Edit,
    Upload,
    CopyText,
    CopyStyled,
    Sensitive
}
