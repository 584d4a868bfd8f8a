/*
 * Holds the editor form's handlers for the scene-lighting inspector, the loupe (magnifier)
 * inspector with its lens geometry, and the quick-style bar with its size and colour popups.
 * Inspector handlers first check `_syncingInspector`, so values pushed into controls by code are
 * not written back to the canvas style or the selected annotation. Loupe edits either replace the
 * selected `LoupeAnnotation` or, when the Loupe tool is active with nothing selected, change the
 * editor's loupe defaults. The lens helpers keep each lens at its shape's aspect and rebuild the
 * source rectangle from the lens size and zoom. The quick-style bar derives its state from the
 * selection or the current tool's defaults, and its size and colour commands write replacement
 * objects back with undo.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Imaging;
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;

#nullable enable

namespace GaldaVio.Windows;
internal sealed partial class AnnotationEditorForm : Form
{
    /// <summary>
    /// Lighting edits apply only when the base image is selected and lighting is enabled. A manual
    /// value marks the preset as Custom and clears the preset list's selection, because the values
    /// no longer match a named preset.
    /// </summary>
    private void OnLightRowChanged(AnnotationEditorForm.LightRow row)
    {
      if (this._syncingInspector || !this._editorState.BaseImageSelected || !this.GetCanvasStyle().Lighting.Enabled)
        return;
      double value = (double) row.Number.Value;
      if (row.MovesLight)
      {
        ModernSlider slider = row.Slider;
        if (slider != null && slider.Capture)
          this._lightSliderDrag = true;
      }
      this.ApplyInspectorCanvas(style => style with
      {
        Lighting = row.Write(style.Lighting, value) with { Preset = SceneLightPreset.Custom }
      });
      this.PatchTilt3DFrameLighting();
      if (this._lightPresets.SelectedIndex < 0)
        return;
      // Setting SelectedIndex raises the list's change event. The sync flag makes inspector
      // handlers that check it return early, and the finally block clears the flag even if the
      // assignment throws.
      this._syncingInspector = true;
      try
      {
        this._lightPresets.SelectedIndex = -1;
      }
      finally
      {
        this._syncingInspector = false;
      }
    }

    /// <summary>
    /// Runs at most once per drag because it clears the flag first. When Tilt3D is enabled it
    /// queues no preview render here.
    /// </summary>
    private void EndLightSliderDrag()
    {
      if (!this._lightSliderDrag)
        return;
      this._lightSliderDrag = false;
      if (this.GetCanvasStyle().Tilt3D.Enabled)
        return;
      this.QueuePreviewRender(false);
    }

    private void OnLightTintChanged()
    {
      // An index of -1 means no tint is chosen. Otherwise the index selects from LightTints, so
      // the list items must match that array's order.
      if (this._syncingInspector || !this._editorState.BaseImageSelected || this._lightTint.SelectedIndex < 0)
        return;
      SceneShadowTint tint = AnnotationEditorForm.LightTints[this._lightTint.SelectedIndex];
      this.ApplyInspectorCanvas(style => style with
      {
        Lighting = style.Lighting with
        {
          Tint = tint
        }
      });
      this.PatchTilt3DFrameLighting();
      // Re-syncing the inspector refreshes any controls that depend on the chosen tint.
      this.SyncInspector();
    }

    /// <summary>
    /// The picker starts from the current tint colour. Cancelling leaves the style unchanged, and
    /// OK stores the colour as opaque BGRA with the tint set to Custom.
    /// </summary>
    private void ChooseLightTintColor()
    {
      if (this._syncingInspector || !this._editorState.BaseImageSelected)
        return;
      using (EditorColorPickerDialog colorPickerDialog = new EditorColorPickerDialog(AnnotationEditorForm.ToDrawingColor(this.GetCanvasStyle().Lighting.TintBgra), this._editorTheme, "Choose shadow colour"))
      {
        if (colorPickerDialog.ShowDialog(this) != DialogResult.OK)
          return;
        uint colour = AnnotationEditorForm.ToOpaqueBgra(colorPickerDialog.SelectedColor);
        this.ApplyInspectorCanvas(style => style with
        {
          Lighting = (style.Lighting with
          {
            Tint = SceneShadowTint.Custom,
            TintBgra = colour
          })
        });
        this.PatchTilt3DFrameLighting();
        this.SyncInspector();
      }
    }

    /// <summary>
    /// Builds the lens-shape grid and the chromatic-aberration field. Swatch ids are the shape enum
    /// names, so SelectId and Enum.TryParse in ApplyInspectorLoupeShape round-trip through the same
    /// strings. The chromatic field shows percent, and the stored value is a fraction.
    /// </summary>
    private void BuildLoupeInspector(FlowLayoutPanel flow)
    {
      this._inspectorLoupeShapeLabel = AnnotationEditorForm.AddInspectorLabel(flow, "Lens shape");
      ModernSwatchGrid modernSwatchGrid = new ModernSwatchGrid()
      {
        Width = 236,
        AccessibleName = "Lens shape",
        MinimumTileDip = 36,
        MaximumTileDip = 44,
        ShowLabels = false
      };
      modernSwatchGrid.SetItems(AnnotationEditorForm.LoupeShapes.Select<LoupeLensShape, SwatchItem>(shape => new SwatchItem(shape.ToString(), AnnotationEditorForm.LoupeShapeName(shape), null)));
      modernSwatchGrid.SelectId(LoupeLensShape.Circle.ToString());
      // Tiles are drawn by PaintLoupeShapeTile instead of using labels, because ShowLabels is
      // false.
      modernSwatchGrid.TilePainter = new SwatchTilePainter(this.PaintLoupeShapeTile);
      // The tile outlines are cached GraphicsPath objects. Disposing the grid frees them.
      modernSwatchGrid.Disposed += (_, __) => this.DisposeLoupeShapeTilePaths();
      modernSwatchGrid.SelectedIndexChanged += (_, __) => this.ApplyInspectorLoupeShape();
      this._inspectorLoupeShape = modernSwatchGrid;
      flow.Controls.Add(modernSwatchGrid);
      this._inspectorLoupeChromaticLabel = AnnotationEditorForm.AddInspectorLabel(flow, "Chromatic aberration (%)");
      this._inspectorLoupeChromatic = AnnotationEditorForm.CreateInspectorNumber(0, new Decimal(100), new Decimal(50), new Decimal(5), 0);
      this._inspectorLoupeChromatic.AccessibleName = "Chromatic aberration";
      this._inspectorLoupeChromatic.ValueChanged += (_, __) => this.ApplyInspectorLoupeChromatic();
      this.WireInspectorContinuousEdit(this._inspectorLoupeChromatic);
      flow.Controls.Add(this._inspectorLoupeChromatic);
    }

    /// <summary>
    /// Any value not listed here, including Circle itself, is labelled "Circle".
    /// </summary>
    private static string LoupeShapeName(LoupeLensShape shape)
    {
      switch (shape)
      {
        case LoupeLensShape.SoftBlob:
          return "Soft blob";
        case LoupeLensShape.Droplet:
          return "Droplet";
        case LoupeLensShape.RoundedPebble:
          return "Pebble";
        case LoupeLensShape.Bean:
          return "Bean";
        default:
          return "Circle";
      }
    }

    /// <summary>
    /// Caches one outline per shape index, built in tile-local coordinates, so each cached path is
    /// reused by moving the origin to the tile. The whole cache is dropped when the tile size
    /// changes. The shape's longer side fills 72% of the tile's shorter side. For example, a 40×40
    /// tile gives extent 28.8; with aspect 1.5 the outline is 19.2×28.8 at (10.4, 5.6), and with
    /// aspect 0.5 it is 28.8×14.4.
    /// </summary>
    private void PaintLoupeShapeTile(
      Graphics graphics,
      RectangleF art,
      int index,
      SwatchTileState state)
    {
      SizeF size = art.Size;
      if (size != this._loupeShapeTileSize)
      {
        this.DisposeLoupeShapeTilePaths();
        this._loupeShapeTileSize = size;
      }
      GraphicsPath path = this._loupeShapeTilePaths[index];
      if (path == null)
      {
        LoupeLensShape shape = AnnotationEditorForm.LoupeShapes[index];
        float aspect = GlassDropletLens.ShapeAspect(shape);
        float extent = Math.Min(size.Width, size.Height) * 0.72f;
        float width = (float) ((double) aspect > 1.0 ? (double) extent / (double) aspect : (double) extent);
        float height = width * aspect;
        float x = (size.Width - width) / 2f;
        float y = (size.Height - height) / 2f;
        path = new GraphicsPath();
        GlassDropletLens.AddShapeOutline(path, shape, new RectangleF(x, y, width, height));
        this._loupeShapeTilePaths[index] = path;
      }
      Graphics g = graphics;
      // The state is saved so the translation does not leak into the grid's later drawing.
      GraphicsState gstate = g.Save();
      g.TranslateTransform(art.X, art.Y);
      // In high-contrast mode only the outline is drawn. Otherwise the fill uses alpha 56, or 28
      // when the tile is disabled.
      if (!SystemInformation.HighContrast)
        g.FillPath(this._editorPaint.Brush(Color.FromArgb(state.Enabled ? 56 : 28, state.Foreground)), path);
      // The pen width grows with the tile scale but stays at least 1 pixel.
      g.DrawPath(this._editorPaint.Pen(state.Foreground, Math.Max(1f, 1.5f * state.Scale)), path);
      g.Restore(gstate);
    }

    private void DisposeLoupeShapeTilePaths()
    {
      // Each slot is reset to null so the next paint rebuilds that path at the current size.
      for (int index = 0; index < this._loupeShapeTilePaths.Length; ++index)
      {
        this._loupeShapeTilePaths[index]?.Dispose();
        this._loupeShapeTilePaths[index] = null;
      }
    }

    /// <summary>
    /// With a null loupe the controls show the defaults a new loupe would use. The stored fraction
    /// is shown as a rounded percent clamped to the control's range. For example, 0.337 becomes 34.
    /// </summary>
    private void SyncInspectorLoupe(LoupeAnnotation loupe, bool enabled)
    {
      this._inspectorLoupeShape.Enabled = enabled;
      this._inspectorLoupeChromatic.Enabled = enabled;
      this._inspectorLoupeShape.SelectId((loupe?.Shape ?? this._editorState.DefaultLoupeShape).ToString());
      this._inspectorLoupeChromatic.Value = (Decimal) Math.Clamp(Math.Round((loupe?.EffectiveChromaticAberration ?? this._editorState.DefaultLoupeChromatic) * 100.0), (double) this._inspectorLoupeChromatic.Minimum, (double) this._inspectorLoupeChromatic.Maximum);
    }

    private void SetLoupeInspectorVisible(bool visible)
    {
      AnnotationEditorForm.SetInspectorFieldVisible(this._inspectorLoupeShapeLabel, this._inspectorLoupeShape, visible);
      AnnotationEditorForm.SetInspectorFieldVisible(this._inspectorLoupeChromaticLabel, this._inspectorLoupeChromatic, visible);
    }

    private void ApplyInspectorLoupeShape()
    {
      LoupeLensShape result;
      // A swatch id that does not parse as a shape is ignored.
      if (this._syncingInspector || !Enum.TryParse<LoupeLensShape>(this._inspectorLoupeShape.SelectedId, out result))
        return;
      if (this.GetSelected() is LoupeAnnotation selected)
        this.ApplyInspectorObject(selected, annotation =>
        {
          // The lens is refit around its current centre, using its larger side as the extent.
          // WithLoupeLens then rebuilds the source area at the loupe's existing zoom.
          LoupeAnnotation loupe = (LoupeAnnotation) annotation;
          AnnotationRect lens = loupe.LensRect.Normalize();
          return AnnotationEditorForm.WithLoupeLens(loupe with
          {
            Shape = result
          }, AnnotationEditorForm.FitLoupeLens(new AnnotationPoint(lens.Left + lens.Width / 2.0, lens.Top + lens.Height / 2.0), Math.Max(lens.Width, lens.Height), result), loupe.ZoomFactor);
        });
      else
      {
        // With no loupe selected, only the Loupe tool on a non-base-image selection changes the
        // default shape.
        if (this._editorState.BaseImageSelected || this._editorState.Tool != EditorTool.Loupe)
          return;
        this._editorState.DefaultLoupeShape = result;
      }
    }

    private void ApplyInspectorLoupeChromatic()
    {
      if (this._syncingInspector)
        return;
      // Percent becomes a fraction, so 35 is stored as 0.35.
      double value = Decimal.ToDouble(this._inspectorLoupeChromatic.Value) / 100.0;
      if (this.GetSelected() is LoupeAnnotation selected)
        this.ApplyInspectorObject(selected, annotation => (LoupeAnnotation) annotation with
        {
          ChromaticAberration = value
        });
      else
      {
        if (this._editorState.BaseImageSelected || this._editorState.Tool != EditorTool.Loupe)
          return;
        this._editorState.DefaultLoupeChromatic = value;
      }
    }

    /// <summary>
    /// A loupe counts as attached when the centre of its source area lies inside its lens, with
    /// zero tolerance. WithLoupeLens uses this to decide whether the source follows the lens.
    /// </summary>
    private static bool IsLoupeAttached(LoupeAnnotation loupe)
    {
      AnnotationRect annotationRect = loupe.SourceRect.Normalize();
      return loupe.LensRect.Contains(new AnnotationPoint(annotationRect.Left + annotationRect.Width / 2.0, annotationRect.Top + annotationRect.Height / 2.0), 0.0);
    }

    /// <summary>
    /// Aspect is height over width, and the longer side equals extent. With extent 100, aspect 2
    /// gives 50×100 and aspect 0.5 gives 100×50. The result is centred on center.
    /// </summary>
    private static AnnotationRect FitLoupeLens(
      AnnotationPoint center,
      double extent,
      LoupeLensShape shape)
    {
      float aspect = GlassDropletLens.ShapeAspect(shape);
      double width = (double) aspect > 1.0 ? extent / (double) aspect : extent;
      double height = width * (double) aspect;
      return new AnnotationRect(center.X - width / 2.0, center.Y - height / 2.0, width, height);
    }

    /// <summary>
    /// The anchor stays fixed and the lens grows toward the drag. Width is the larger of the
    /// horizontal drag and the vertical drag converted to width, so the shape's aspect holds. The
    /// floor keeps the lens's longer side at least minimumExtent. For example, anchor (100,100),
    /// corner (40,130), aspect 1.5: width = max(60, 20, 16) = 60, height is 90, and the lens sits
    /// at (40,100).
    /// </summary>
    private static AnnotationRect DragLoupeLens(
      AnnotationPoint anchor,
      AnnotationPoint corner,
      LoupeLensShape shape,
      double minimumExtent = 24)
    {
      float aspect = GlassDropletLens.ShapeAspect(shape);
      double dragX = corner.X - anchor.X;
      double dragY = corner.Y - anchor.Y;
      double width = Math.Max(Math.Max(Math.Abs(dragX), Math.Abs(dragY) / (double) aspect), minimumExtent / Math.Max(1.0, (double) aspect));
      double height = width * (double) aspect;
      return new AnnotationRect(dragX < 0.0 ? anchor.X - width : anchor.X, dragY < 0.0 ? anchor.Y - height : anchor.Y, width, height);
    }

    private static LoupeAnnotation WithLoupeLens(
      LoupeAnnotation loupe,
      AnnotationRect lens,
      double zoom)
    {
      lens = lens.Normalize();
      // Zoom is clamped to 1.25–6 before the source size is derived from it.
      zoom = Math.Clamp(zoom, 1.25, 6.0);
      AnnotationRect oldSource = loupe.SourceRect.Normalize();
      // Attachment is judged on the loupe before its lens changes. An attached source recentres on
      // the new lens, and a detached source keeps its old centre.
      bool attached = AnnotationEditorForm.IsLoupeAttached(loupe);
      double centerX = attached ? lens.Left + lens.Width / 2.0 : oldSource.Left + oldSource.Width / 2.0;
      double centerY = attached ? lens.Top + lens.Height / 2.0 : oldSource.Top + oldSource.Height / 2.0;
      // The source is a square whose side is the lens's longer side divided by zoom, and at least
      // 1. For example, a 160×120 lens at zoom 2 gives an 80×80 source.
      double side = Math.Max(1.0, Math.Max(lens.Width, lens.Height) / zoom);
      AnnotationRect newSource = new AnnotationRect(centerX - side / 2.0, centerY - side / 2.0, side, side);
      return loupe with
      {
        LensRect = lens,
        SourceRect = newSource,
        ZoomFactor = zoom
      };
    }

    private void BuildQuickStyleBar(Panel row)
    {
      AnnotationEditorForm.QuickStyleBar quickStyleBar = new AnnotationEditorForm.QuickStyleBar();
      // The bar starts hidden. RefreshQuickStyleBar shows it once a size or colour applies.
      quickStyleBar.Visible = false;
      quickStyleBar.ApplyTheme(this._editorTheme);
      quickStyleBar.SizeClicked += new Action<AnnotationEditorForm.QuickSize>(this.ApplyQuickSize);
      quickStyleBar.ColorClicked += new Action(this.ShowQuickColorPopup);
      quickStyleBar.TextCellClicked += new Action<AnnotationEditorForm.QuickCell>(this.ShowQuickTextPopup);
      quickStyleBar.HoverChanged += text => this.SetEditorToolTipIfChanged(quickStyleBar, text);
      this._quickStyleBar = quickStyleBar;
      row.Controls.Add(quickStyleBar);
      row.Resize += (_, __) => this.LayoutQuickStyleBar();
      this.EditorMetrics(new Action(this.LayoutQuickStyleBar));
    }

    /// <summary>
    /// Centres the bar in its row but never further left than 12 scaled pixels past the "most used"
    /// button. The width comes from FitWidth, given the remaining space less an 8-pixel margin, and
    /// is at least 160 scaled pixels. For example, a row 800 wide with the button ending at 200
    /// gives minimumLeft 212 and 580 of space.
    /// </summary>
    private void LayoutQuickStyleBar()
    {
      AnnotationEditorForm.QuickStyleBar quickStyleBar = this._quickStyleBar;
      if (quickStyleBar == null || quickStyleBar.Parent is not Control parent)
        return;
      int minimumLeft = this._editMostUsedButton.Right + this.ScaleEditorMetric(12);
      int width = quickStyleBar.FitWidth(Math.Max(this.ScaleEditorMetric(160), parent.ClientSize.Width - minimumLeft - this.ScaleEditorMetric(8)));
      int height = this.ScaleEditorMetric(34);
      int left = Math.Max((parent.ClientSize.Width - width) / 2, minimumLeft);
      int top = this.ScaleEditorMetric(3);
      quickStyleBar.SetBounds(left, top, width, height);
    }

    private void ApplyQuickStyleTheme()
    {
      AnnotationEditorForm.QuickStyleBar quickStyleBar = this._quickStyleBar;
      if (quickStyleBar == null)
        return;
      quickStyleBar.ApplyTheme(this._editorTheme);
    }

    /// <summary>
    /// Lists the objects the bar edits: none when the base image is selected, the whole
    /// multi-selection, or the single selected object.
    /// </summary>
    private List<AnnotationObject> QuickStyleObjects()
    {
      if (this._editorState.BaseImageSelected)
        return new List<AnnotationObject>();
      if (this.IsMultiSelection)
        return this.GetSelectedObjects();
      AnnotationObject selected = this.GetSelected();
      return selected != null ? new List<AnnotationObject>() { selected } : new List<AnnotationObject>();
    }

    /// <summary>
    /// Names the tool whose defaults the bar edits when nothing is selected. It is null for the
    /// base image, Select and RedactArea.
    /// </summary>
    private EditorTool? QuickStyleDefaultsTool
    {
      get
      {
        if (!this._editorState.BaseImageSelected)
        {
          switch (this._editorState.Tool)
          {
            case EditorTool.Select:
            case EditorTool.RedactArea:
              break;
            default:
              return new EditorTool?(this._editorState.Tool);
          }
        }
        return new EditorTool?();
      }
    }

    private static bool SupportsQuickColor(AnnotationObject annotation)
    {
      switch (annotation)
      {
        case RectangleAnnotation _:
        case EllipseAnnotation _:
        case LineAnnotation _:
        case ArrowAnnotation _:
        case TextAnnotation _:
        case FreehandAnnotation _:
        case HighlightAnnotation _:
        case CounterAnnotation _:
        case SpotlightAnnotation _:
        case LoupeAnnotation _:
        case RulerAnnotation _:
        case ImageLayerAnnotation _:
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// The reference object is the primary selection, or the first listed object. Size comes from
    /// it, or else from the first object that supports quick size. Colour is offered if any listed
    /// object supports it. Without objects, the current tool's defaults are used.
    /// </summary>
    private void RefreshQuickStyleBar()
    {
      AnnotationEditorForm.QuickStyleBar quickStyleBar = this._quickStyleBar;
      if (quickStyleBar == null)
        return;
      List<AnnotationObject> list = this.QuickStyleObjects();
      AnnotationObject selected = list.Count != 0 ? this.GetSelected() ?? list[0] : null;
      EditorTool? sizeTool = new EditorTool?();
      double? sizeValue = new double?();
      bool anyColor;
      uint primaryColor;
      if (selected != null)
      {
        if (AnnotationEditorForm.SupportsQuickSize(selected))
        {
          sizeTool = AnnotationEditorForm.ToolForAnnotation(selected);
          sizeValue = AnnotationEditorForm.GetUniversalObjectSize(selected);
        }
        else
        {
          AnnotationObject annotationObject = list.FirstOrDefault<AnnotationObject>(new Func<AnnotationObject, bool>(AnnotationEditorForm.SupportsQuickSize));
          if (annotationObject != null)
          {
            sizeTool = AnnotationEditorForm.ToolForAnnotation(annotationObject);
            sizeValue = AnnotationEditorForm.GetUniversalObjectSize(annotationObject);
          }
        }
        anyColor = list.Any<AnnotationObject>(new Func<AnnotationObject, bool>(AnnotationEditorForm.SupportsQuickColor));
        // If the reference object has no quick colour, the swatch shows the editor's default
        // colour.
        primaryColor = !AnnotationEditorForm.SupportsQuickColor(selected) ? this._editorState.DefaultColorBgra : AnnotationEditorForm.GetPrimaryColor(selected);
      }
      else
      {
        EditorTool? quickStyleDefaultsTool = this.QuickStyleDefaultsTool;
        if (quickStyleDefaultsTool.HasValue)
        {
          EditorTool toolForDefaults = quickStyleDefaultsTool.Value;
          if (AnnotationEditorForm.ToolSupportsUniversalSize(toolForDefaults))
          {
            sizeTool = new EditorTool?(toolForDefaults);
            sizeValue = new double?(this.GetToolDefaultSize(toolForDefaults, this.GetToolSizeFallback(toolForDefaults)));
          }
          anyColor = AnnotationEditorForm.ToolSupportsColorOpacity(toolForDefaults);
        }
        else
          anyColor = false;
        primaryColor = this._editorState.DefaultColorBgra;
      }
      // The size stays null when the current size is not near any preset.
      AnnotationEditorForm.QuickSize? quickSize = sizeTool.HasValue && sizeValue.HasValue ? AnnotationEditorForm.NearestQuickSize(sizeTool.GetValueOrDefault(), sizeValue.GetValueOrDefault()) : new AnnotationEditorForm.QuickSize?();
      TextAnnotation text = AnnotationEditorForm.QuickStyleText(list, selected);
      AnnotationEditorForm.QuickTextState textState = text != null ? this.BuildQuickTextState(text) : null;
      bool changed = quickStyleBar.SetState(sizeTool.HasValue, quickSize, anyColor, AnnotationEditorForm.ToDrawingColor(primaryColor), textState);
      // The bar hides when neither size nor colour applies. It is relaid out only when SetState
      // reports a change, because its fitted width may change.
      quickStyleBar.Visible = sizeTool.HasValue || anyColor;
      if (!changed)
        return;
      this.LayoutQuickStyleBar();
    }

    /// <summary>
    /// Each tool has its own small, normal and large values, with (2, 4, 8) for any unlisted tool.
    /// The chosen value still passes through ClampToolSize, so Loupe Large asks for 240 before
    /// clamping.
    /// </summary>
    private static double QuickSizeValue(
      EditorTool tool,
      AnnotationEditorForm.QuickSize size)
    {
      (double small, double normal, double large) = tool switch
      {
        EditorTool.Text => (18.0, 28.0, 44.0),
        EditorTool.Highlight => (8.0, 16.0, 32.0),
        EditorTool.Ruler => (1.5, 3.0, 6.0),
        EditorTool.Counter => (32.0, 48.0, 72.0),
        EditorTool.Cursor => (80.0, 128.0, 200.0),
        EditorTool.Loupe => (112.0, 160.0, 240.0),
        _ => (2.0, 4.0, 8.0)
      };
      return AnnotationEditorForm.ClampToolSize(tool, size switch
      {
        AnnotationEditorForm.QuickSize.Small => small,
        AnnotationEditorForm.QuickSize.Large => large,
        _ => normal
      });
    }

    /// <summary>
    /// Compares sizes on a log scale, so only the ratio matters; a preset matches within a factor
    /// of 1.35 either way. The tolerance shrinks to the best distance found, so the closest preset
    /// wins, and on a tie the later enum value wins. For example, Text size 22: Small gives
    /// |ln(22/18)| ≈ 0.20, which is under ln 1.35 ≈ 0.30, and Normal's 0.24 does not beat it, so
    /// Small is returned.
    /// </summary>
    private static AnnotationEditorForm.QuickSize? NearestQuickSize(
      EditorTool tool,
      double size)
    {
      if (!double.IsFinite(size) || size <= 0.0)
        return new AnnotationEditorForm.QuickSize?();
      AnnotationEditorForm.QuickSize? nearestQuickSize = new AnnotationEditorForm.QuickSize?();
      double tolerance = Math.Log(1.35);
      foreach (AnnotationEditorForm.QuickSize quickSize in Enum.GetValues<AnnotationEditorForm.QuickSize>())
      {
        double distance = Math.Abs(Math.Log(size / AnnotationEditorForm.QuickSizeValue(tool, quickSize)));
        if (distance <= tolerance)
        {
          tolerance = distance;
          nearestQuickSize = new AnnotationEditorForm.QuickSize?(quickSize);
        }
      }
      return nearestQuickSize;
    }

    private void ApplyQuickSize(AnnotationEditorForm.QuickSize size)
    {
      List<AnnotationObject> source = this.QuickStyleObjects();
      Dictionary<Guid, AnnotationObject> replacements = new Dictionary<Guid, AnnotationObject>();
      foreach (AnnotationObject original in source)
      {
        if (AnnotationEditorForm.SupportsQuickSize(original))
        {
          EditorTool? nullable = AnnotationEditorForm.ToolForAnnotation(original);
          if (nullable.HasValue)
          {
            EditorTool tool = nullable.GetValueOrDefault();
            // The object is resized, then its lens is fit to the crop, then it is refit if it is
            // the text being edited. Only objects that actually changed are kept, keyed by Id.
            AnnotationObject resized = this.FitEditedText(this.FitLoupeLensToCrop(AnnotationEditorForm.ApplyUniversalObjectSize(original, AnnotationEditorForm.QuickSizeValue(tool, size))));
            if (resized != original)
              replacements[original.Id] = resized;
          }
        }
      }
      EditorTool? quickStyleDefaultsTool;
      // With objects, loupeOnly holds when every size-capable object is a loupe, which is also
      // true when none are size-capable. Without objects, it holds when the defaults tool is
      // Loupe.
      bool loupeOnly = source.Count > 0 ? source.Where<AnnotationObject>(new Func<AnnotationObject, bool>(AnnotationEditorForm.SupportsQuickSize)).All<AnnotationObject>(annotation => annotation is LoupeAnnotation) : (quickStyleDefaultsTool = this.QuickStyleDefaultsTool).HasValue && quickStyleDefaultsTool.GetValueOrDefault() == EditorTool.Loupe;
      this.StoreQuickSizeDefaults(size, loupeOnly);
      this.CommitQuickStyleReplacements(replacements);
    }

    /// <summary>
    /// A loupe-only change writes only the Loupe default. Any other change writes the preset value
    /// for every universal-size tool except Loupe and clears the shared size level. Either way, a
    /// settings save is queued afterward.
    /// </summary>
    private void StoreQuickSizeDefaults(AnnotationEditorForm.QuickSize size, bool loupeOnly)
    {
      SettingsGate.Mutate(this._settings, settings =>
      {
        if (loupeOnly)
        {
          settings.EditorToolSizeDefaults[EditorTool.Loupe.ToString()] = AnnotationEditorForm.QuickSizeValue(EditorTool.Loupe, size);
        }
        else
        {
          foreach (EditorTool tool in Enum.GetValues<EditorTool>())
          {
            if (tool != EditorTool.Loupe && AnnotationEditorForm.ToolSupportsUniversalSize(tool))
              settings.EditorToolSizeDefaults[tool.ToString()] = AnnotationEditorForm.QuickSizeValue(tool, size);
          }
          settings.EditorSharedSizeLevel = new double?();
        }
      });
      this.QueueEditorSettingsSave();
    }

    private void CommitQuickStyleReplacements(
      Dictionary<Guid, AnnotationObject> replacements)
    {
      // During a text edit, replacements skip the undo snapshot and redraw the live edit.
      // Otherwise a before-snapshot is taken so the change can be undone, and a preview render is
      // queued.
      if (replacements.Count > 0)
      {
        if (this.TextEditActive)
        {
          this.ReplaceObjects(replacements);
          this.QueueTextEditRender();
          this.RestartTextCaret();
          this._canvas.Invalidate();
        }
        else
        {
          EditorSnapshot before = this.Snapshot();
          this.ReplaceObjects(replacements);
          this.RecordUndo(before, false);
          this.QueuePreviewRender(true);
        }
      }
      // Runs even with no replacements, so the inspector shows the newly stored defaults.
      this.SyncInspector();
    }

    private AnnotationObject FitEditedText(AnnotationObject annotation)
    {
      // Only the text block currently being edited is refit after a size change.
      if (this.TextEditActive && annotation is TextAnnotation text && this._textEditId.HasValue && text.Id == this._textEditId.GetValueOrDefault())
        return this.FitTextBlock(text);
      return annotation;
    }

    private void ShowQuickColorPopup()
    {
      AnnotationEditorForm.QuickStyleBar bar = this._quickStyleBar;
      // A click that just closed the colour popup does not reopen it.
      if (bar == null || this.QuickPopupJustClosed(AnnotationEditorForm.QuickCell.Color))
        return;
      this._quickColorPopup?.Close();
      this._quickTextPopup?.Close();
      Color baseColor = bar.CurrentColor;
      List<Color> recent;
      // The settings object is locked while the recent colours are copied, so the list is read as
      // one consistent set.
      lock (this._settings)
        recent = this._settings.EditorRecentAnnotationColors.Select<uint, Color>(new Func<uint, Color>(AnnotationEditorForm.ToDrawingColor)).ToList<Color>();
      AnnotationEditorForm.QuickColorPopup popup = new AnnotationEditorForm.QuickColorPopup(this._editorTheme, baseColor, EditorColorPickerDialog.QuickColorChoices(this._editorTheme), recent, bar.DeviceDpi);
      // Live changes store one before-snapshot per popup session, reusing an existing one, unless
      // a text edit is active. The true argument marks the change as in progress.
      popup.ColorChanging += color =>
      {
        if (!this.TextEditActive)
        {
          EditorSnapshot? nullable = this._quickColorEditBefore;
          EditorSnapshot editorSnapshot = nullable.HasValue ? nullable.GetValueOrDefault() : this.Snapshot();
          this._quickColorEditBefore = new EditorSnapshot?(editorSnapshot);
        }
        this.ApplyQuickColor(AnnotationEditorForm.ToOpaqueBgra(color), true);
      };
      popup.ColorCommitted += (color, close) =>
      {
        this.ApplyQuickColor(AnnotationEditorForm.ToOpaqueBgra(color), false);
        if (!close)
          return;
        popup.Close();
      };
      // The dialog is opened through BeginInvoke so it runs after the popup has closed and its
      // Closed handler has finished.
      popup.MoreColorsRequested += () =>
      {
        popup.Close();
        this.BeginInvoke((Delegate) new Action(this.ChooseQuickColorInDialog));
      };
      // On close, the pending colour edit is committed and the references and open-cell marker are
      // cleared only if they still point at this popup. Disposal is deferred because the popup is
      // still inside its own Closed event.
      popup.Closed += (_, __) =>
      {
        if (this.CommitQuickColorEdit())
          this.SyncInspector();
        if (this._quickColorPopup == popup)
          this._quickColorPopup = null;
        if (bar.OpenCell == 3)
          bar.OpenCell = -1;
        this.NoteQuickPopupClosed(AnnotationEditorForm.QuickCell.Color);
        this.ReleaseQuickTextEdit();
        this.BeginInvoke((Delegate) new Action(popup.Dispose));
      };
      this._quickColorPopup = popup;
      // Cell 3 is the colour cell. The text edit is held until the Closed handler releases it.
      this.HoldQuickTextEdit();
      bar.OpenCell = 3;
      EditorPopupMotion.Attach(popup);
      Rectangle rectangle = bar.CellBounds(3);
      // The popup is centred under the colour cell, 6 scaled pixels below the bar.
      popup.Show(bar, new Point(rectangle.Left + rectangle.Width / 2 - popup.PreferredSize.Width / 2, bar.Height + this.ScaleEditorMetric(6)));
    }

    private void ChooseQuickColorInDialog()
    {
      AnnotationEditorForm.QuickStyleBar quickStyleBar = this._quickStyleBar;
      // This runs later through BeginInvoke, so it checks again that the form is not closing or
      // disposed and that the bar still exists.
      if (this._closing || this.IsDisposed || quickStyleBar == null)
        return;
      using (EditorColorPickerDialog colorPickerDialog = new EditorColorPickerDialog(quickStyleBar.CurrentColor, this._editorTheme, "Choose annotation color"))
      {
        if (colorPickerDialog.ShowDialog(this) != DialogResult.OK)
          return;
        this.ApplyQuickColor(AnnotationEditorForm.ToOpaqueBgra(colorPickerDialog.SelectedColor), false);
      }
    }
}
