/*
 * Hosts the recording preview on a rounded "stage": the panel minus a side gutter and a bottom
 * inset, with DIP sizes scaled by DPI. The same stage geometry is registered with AeroGlass as a
 * pane and used for the fallback fill, so glass and plain painting share the shape.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed class RecordingEditorPreviewHost : Panel
{
    public int StageGutterDip { get; init; } = 16;
    public int StageRadiusDip { get; init; } = 14;
    public float StageBottomInsetDip { get; init; } = 12f;

    public RecordingEditorPreviewHost()
    {
        TabStop = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        AccessibleRole = AccessibleRole.Pane;
        AeroGlass.RegisterPane(this, () =>
        {
            float scale = DeviceDpi / 96f;
            return new GlassPaneSpec(
                StageBounds(scale),
                StageRadiusDip * scale,
                GlassPaneKind.Stage,
                AeroGlass.PanelFrost(BackColor));
        });
    }

    /// <summary>
    /// At 96 DPI on a 400 × 300 panel, the stage is x 16, width 368, height 288; width and height
    /// never fall below 1.
    /// </summary>
    private RectangleF StageBounds(float scale)
    {
        float gutter = StageGutterDip * scale;
        return new RectangleF(
            gutter,
            0f,
            Math.Max(1f, Width - gutter * 2f),
            Math.Max(1f, Height - StageBottomInsetDip * scale));
    }

    protected override void OnPaintBackground(PaintEventArgs eventArgs)
    {
        Graphics graphics = eventArgs.Graphics;
        // If glass drew the pane, nothing more is needed. If glass drew only behind it, the stage
        // is filled on top. If glass drew nothing, the parent colour is cleared first.
        bool rendered = AeroGlass.PaintBehind(this, graphics);
        if (rendered && AeroGlass.IsRendered(this))
            return;
        if (!rendered)
            graphics.Clear(Parent?.BackColor ?? BackColor);

        float scale = DeviceDpi / 96f;
        RectangleF stage = StageBounds(scale);
        // The corner diameter is capped to the stage's smaller side, so the arcs still fit a tiny
        // stage.
        float diameter = Math.Min(StageRadiusDip * scale * 2f, Math.Min(stage.Width, stage.Height));
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        using GraphicsPath path = new();
        path.AddArc(stage.Left, stage.Top, diameter, diameter, 180f, 90f);
        path.AddArc(stage.Right - diameter, stage.Top, diameter, diameter, 270f, 90f);
        path.AddArc(stage.Right - diameter, stage.Bottom - diameter, diameter, diameter, 0f, 90f);
        path.AddArc(stage.Left, stage.Bottom - diameter, diameter, diameter, 90f, 90f);
        path.CloseFigure();
        using SolidBrush brush = new(BackColor);
        graphics.FillPath(brush, path);
    }
}
