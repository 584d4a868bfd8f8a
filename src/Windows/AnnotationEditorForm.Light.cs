/*
 * Places the lighting handles on the editing canvas, turns canvas drags, wheel turns and hover
 * into lighting or tilt-3D pose edits, and builds and syncs the lighting section of the inspector.
 * TryGetLightGizmo recomputes the handle geometry in canvas DIPs on every call, from the tilt-3D
 * projection rig while tilt editing is active and from the flat image rectangle otherwise. Hit
 * testing, dragging, wheel, hover and painting all build on that geometry. A drag snapshots the
 * starting lighting and pose in TryBeginLightGizmo, UpdateLightGizmo derives each new value from
 * that snapshot and the cursor, and EndLightGizmo clears the drag state before finishing the edit.
 * The inspector rows map numeric fields onto SceneLighting members, mostly scaled to percent.
 */
namespace GaldaVio.Windows;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Numerics;
using GaldaVio.Core;
using GaldaVio.Imaging;
internal sealed partial class AnnotationEditorForm : Form {
    // Lighting handles on the canvas and the lighting controls of the inspector.
    bool FlatLightDragActive=>(_lightGizmoDrag==LightGizmoPart.Light||_lightSliderDrag)&&!GetCanvasStyle().Tilt3D.Enabled;
    /// <summary>
    /// Returns false when the gizmo is hidden, when the 3D view cannot begin or has no projection,
    /// when a 3D frame is shown outside tilt editing, or when the flat image rectangle is empty.
    /// Callers must not read geometry after false.
    /// </summary>
    bool TryGetLightGizmo(out LightGizmoGeometry geometry) {
        geometry=default;
        if(!LightGizmoVisible) return false;
        SceneLighting lighting=GetCanvasStyle().Lighting;
        if(Tilt3DEditActive) {
            if(!BeginTilt3DView() || _t3Proj is not{} proj) return false;
            Tilt3DLightRig rig=Tilt3DLighting.Solve(proj,lighting);
            // A tabletop rig stores the light in plate-local coordinates, so the plate rotation is
            // applied before the output transform (System.Numerics matrices use row vectors, so
            // the left factor applies first).
            Matrix4x4 world=rig.Tabletop
                ?proj.Rotation*proj.WorldToOutput
                :proj.WorldToOutput;
            // The anchor keeps the light's X and Y but moves them onto the backdrop plane, so the
            // handle sits where the light meets the backdrop.
            Vector3 anchor=rig.Tabletop
                ?new(rig.LightLocal.X,rig.LightLocal.Y,(float)rig.BackdropDepth)
                :new(rig.LightWorld.X,rig.LightWorld.Y,(float)rig.BackdropDepth);
            Vector3 lightWorld=rig.Tabletop?rig.LightLocal:rig.LightWorld;
            // The orbit glyph sits just outside the projected image's top-right corner.
            if(!WorldToClient(anchor,world,out PointF handle)
            || !WorldToClient(Vector3.Zero,proj.WorldToOutput,out PointF centre)) return false;
            // Null when the lamp point projects behind the camera; the clipped line then runs
            // toward the handle instead.
            PointF? lampGround=WorldToClient(lightWorld,world,out PointF lamp)?lamp:null;
            Tilt3DRect projected=proj.ProjectedBounds;
            // The right and top edges of the projected bounds are mapped to canvas DIPs, then
            // pushed outward by the corner radius, to the right and upward.
            PointF orbit=new(
                _t3Image.Left+(float)(projected.Left+projected.Width)*_t3Sx+ScaleCanvasDip(EditorCornerRadius),
                _t3Image.Top+(float)projected.Top*_t3Sy-ScaleCanvasDip(EditorCornerRadius));
            geometry=new(
                centre,
                handle,
                lampGround,
                InsideCanvas(centre,lampGround??handle),
                orbit,
                (float)(proj.PlateDiagonal*proj.FitScale*_t3Sx));
            return true;
        }
        // A 3D frame is displayed but not edited here, so no flat gizmo is drawn over it.
        if(_tilt3DFrame is not null&&Tilt3DViewActive) return false;
        Rectangle image=GetContentDisplayRect(GetImageDisplayRect());
        if(image.Width<=0||image.Height<=0) return false;
        // The products are taken in float; a 300×400 rect gives a 500 DIP diagonal.
        float diagonal=MathF.Sqrt(image.Width*(float)image.Width+image.Height*(float)image.Height);
        PointF centreFlat=new(image.Left+image.Width/2f,image.Top+image.Height/2f);
        Vector2 direction=SceneLightingMath.LightGround(lighting,diagonal);
        PointF ground=new(centreFlat.X+direction.X,centreFlat.Y+direction.Y);
        PointF point=InsideCanvas(centreFlat,ground);
        // The flat layout has no lamp point and no orbit glyph, so both stay default.
        geometry=new(centreFlat,ground,default,point,default,diagonal);
        return true;
    }
    /// <summary>Keeps a center-to-ground handle line inside the displayed editing canvas without
    /// changing the lighting value: the light can still travel beyond the canvas, the handle cannot
    /// leave the work area. Clipping uses display DIPs, matching hit testing and painting.</summary>
    PointF InsideCanvas(PointF from,PointF point) {
        // The canvas is shrunk by the scaled corner radius on each side. An empty result, or a
        // point already inside, returns the point unchanged.
        int cornerInset=ScaleCanvasDip(EditorCornerRadius);
        RectangleF canvas=RectangleF.FromLTRB(cornerInset,cornerInset,_canvas.ClientSize.Width-cornerInset,_canvas.ClientSize.Height-cornerInset);
        if(canvas.Width<=0||canvas.Height<=0||canvas.Contains(point)) return point;
        // f is the fraction of the from→point segment that stays inside. Each overshooting edge
        // can only lower it, so the smallest wins. Example: canvas right 492, from.X 250, point.X
        // 650 gives f = 242/400 = 0.605 and x = 492.
        float f=1;
        float dx=point.X-from.X;
        float dy=point.Y-from.Y;
        if(dx<0&&point.X<canvas.Left) f=Math.Min(f,(canvas.Left-from.X)/dx);
        if(dx>0&&point.X>canvas.Right) f=Math.Min(f,(canvas.Right-from.X)/dx);
        if(dy<0&&point.Y<canvas.Top) f=Math.Min(f,(canvas.Top-from.Y)/dy);
        if(dy>0&&point.Y>canvas.Bottom) f=Math.Min(f,(canvas.Bottom-from.Y)/dy);
        // If from lies outside the canvas, f can go negative; Max(0,f) then returns from itself.
        return new(from.X+dx*Math.Max(0,f),from.Y+dy*Math.Max(0,f));
    }
    /// <summary>Transforms a world-space point to canvas DIPs (false when behind the camera).</summary>
    bool WorldToClient(Vector3 point,Matrix4x4 toOutput,out PointF client) {
        // Homogeneous transform followed by a perspective divide by W, then output pixels are
        // scaled into canvas DIPs.
        Vector4 clip=Vector4.Transform(new Vector4(point,1),toOutput);
        client=default;
        // Written as a negated comparison so that a NaN W is also rejected.
        if(!(clip.W>0.001f)) return false;
        client=new(_t3Image.Left+clip.X/clip.W*_t3Sx,_t3Image.Top+clip.Y/clip.W*_t3Sy);
        // client is still assigned when this returns false for a non-finite result.
        return float.IsFinite(client.X)&&float.IsFinite(client.Y);
    }
    LightGizmoPart HitLightGizmo(Point client) {
        static float Distance(Point from,PointF to)=>MathF.Sqrt((from.X-to.X)*(from.X-to.X)+(from.Y-to.Y)*(from.Y-to.Y));
        if(!TryGetLightGizmo(out LightGizmoGeometry gizmo)) return LightGizmoPart.None;
        // One 13-DIP hit radius covers both glyphs. The light is tested first, so where the glyphs
        // overlap the light wins.
        int r=ScaleCanvasDip(13);
        if(Distance(client,gizmo.Handle)<=r) return LightGizmoPart.Light;
        if(gizmo.Orbit is{} orbit&&Distance(client,orbit)<=r) return LightGizmoPart.Orbit;
        return LightGizmoPart.None;
    }
    bool TryBeginLightGizmo(Point client) {
        LightGizmoPart part=HitLightGizmo(client);
        // Holding Alt orbits the projection from anywhere on the base image.
        if(part==LightGizmoPart.None && (ModifierKeys&Keys.Alt)!=0 && LightGizmoVisible && Tilt3DEditActive
            && GetImageDisplayRect().Contains(client)) part=LightGizmoPart.Orbit;
        if(part==LightGizmoPart.None) return false;
        _lightGizmoDrag=part;
        _lightGizmoStart=client;
        // Remembers where on the handle the press landed, relative to the ground point, so
        // UpdateLightGizmo can remove that offset and the handle does not jump under the cursor.
        _lightGizmoGrab=part==LightGizmoPart.Light&&TryGetLightGizmo(out LightGizmoGeometry geometry)
            ? new(client.X-geometry.Ground.X,client.Y-geometry.Ground.Y)
            : SizeF.Empty;
        // Both snapshots are taken here because every update starts again from them instead of
        // adding small steps.
        _lightGizmoStartLighting=GetCanvasStyle().Lighting;
        _lightGizmoStartPose=GetCanvasStyle().Tilt3D;
        _canvas.Focus();
        // For a light drag, EndLightGizmo closes this with CommitInspectorContinuousEdit; an orbit
        // drag ends through ApplyTilt3D instead.
        BeginInspectorContinuousEdit();
        return true;
    }
    void UpdateLightGizmo(Point client,bool shift) {
        if(_lightGizmoDrag==LightGizmoPart.Orbit) {
            int dx=client.X-_lightGizmoStart.X;
            int dy=client.Y-_lightGizmoStart.Y;
            // 24 degrees per inch of drag at every DPI.
            double degreesPerPixel=24.0/_canvas.DeviceDpi;
            Tilt3DSettings start=_lightGizmoStartPose;
            ApplyTilt3D(_=>start with{
                Enabled=true,
                Preset=Tilt3DPresetId.Custom,
                RotateYDegrees=Math.Clamp(start.RotateYDegrees+dx*degreesPerPixel,-60d,60d),
                RotateXDegrees=Math.Clamp(start.RotateXDegrees-dy*degreesPerPixel,-60d,60d)
            },true);
            return;
        }
        if(!TryGetLightGizmo(out LightGizmoGeometry gizmo)) return;
        SceneLighting lighting=_lightGizmoStartLighting;
        if(shift) {
            // With Shift, vertical travel changes height relative to the diagonal, doubled.
            // Dragging up 125 DIPs on a 500 DIP diagonal adds 0.5, which the inspector shows as
            // +50%. Max(1,…) keeps a zero diagonal from dividing by zero.
            float height=(_lightGizmoStart.Y-client.Y)/Math.Max(1,gizmo.Diagonal)*2;
            lighting=lighting with{Height=lighting.Height+height};
        }
        else if(LightGroundAt(new((int)Math.Round(client.X-_lightGizmoGrab.Width),(int)Math.Round(client.Y-_lightGizmoGrab.Height)),gizmo)is{} ray) {
            double degrees=Math.Atan2(ray.Y,ray.X)*180/Math.PI;
            // Angles are normalised into [0,360): atan2 giving -90° becomes 270°. Distance is
            // clamped to 0–3, matching the 0–300% distance row.
            lighting=lighting with{DirectionDegrees=(degrees%360+360)%360,Distance=Math.Clamp(ray.Length(),0f,3f)};
        }
        ApplyLightGizmoLighting(lighting);
    }
    /// <summary>The drag anchors the handle where it was grabbed (image-center-relative), so the glyph
    /// tracks the cursor and neither snaps its center under it nor stops dead at the image diagonal.</summary>
    Vector2? LightGroundAt(Point client,LightGizmoGeometry gizmo) {
        // In 3D the cursor is unprojected onto the backdrop plane through the same transform used
        // to place the anchor. Dividing by the plate diagonal gives a diagonal-relative ray, like
        // the flat branch.
        if(Tilt3DEditActive&&_t3Proj is{}proj) {
            Tilt3DLightRig rig=Tilt3DLighting.Solve(proj,GetCanvasStyle().Lighting);
            Matrix4x4 world=Matrix4x4.CreateTranslation(0,0,(float)rig.BackdropDepth)*(rig.Tabletop?proj.Rotation*proj.WorldToOutput:proj.WorldToOutput);
            Vector2 output=new((client.X-_t3Image.Left)/_t3Sx,(client.Y-_t3Image.Top)/_t3Sy);
            Vector2 onBackdrop=default;
            // Returns null when the cursor ray cannot be unprojected onto the backdrop.
            if(!Tilt3DMath.TryUnproject(in world,output,out onBackdrop)) return null;
            return onBackdrop/(float)proj.PlateDiagonal;
        }
        // Flat case: cursor offset from the image centre in units of the displayed diagonal, so a
        // cursor one diagonal to the right gives (1,0).
        return new Vector2((client.X-gizmo.Centre.X)/gizmo.Diagonal,(client.Y-gizmo.Centre.Y)/gizmo.Diagonal);
    }
    void ApplyLightGizmoLighting(SceneLighting lighting) {
        // Any gizmo edit marks the lighting preset as Custom, so the preset grid shows no
        // selection after the next sync.
        ApplyInspectorCanvas(style=>style with{Lighting=lighting with{Preset=SceneLightPreset.Custom}});
        PatchTilt3DFrameLighting();
        _canvas.Invalidate();
    }
    void EndLightGizmo() {
        if(!LightGizmoDragging) return;
        // Both flags are read before _lightGizmoDrag is cleared, because FlatLightDragActive
        // depends on it.
        bool orbiting=_lightGizmoDrag==LightGizmoPart.Orbit;
        bool flatLight=FlatLightDragActive;
        _lightGizmoDrag=LightGizmoPart.None;
        if(flatLight) QueuePreviewRender(false);
        // Orbit drags reapply the unchanged pose through ApplyTilt3D without the true flag that
        // the drag passed.
        if(orbiting) ApplyTilt3D(settings=>settings);
        else CommitInspectorContinuousEdit();
        SyncInspector();
        _canvas.Invalidate();
    }
    bool TryWheelLightGizmo(Point client,int delta) {
        if(HitLightGizmo(client)!=LightGizmoPart.Light) return false;
        SceneLighting lighting=GetCanvasStyle().Lighting;
        // Only the sign of the wheel delta is used, so each event changes height by 0.05 (5% in
        // the inspector) whatever its size. The value is not clamped here.
        ApplyLightGizmoLighting(lighting with{Height=lighting.Height+Math.Sign(delta)*0.05});
        SyncInspector();
        return true;
    }
    void UpdateLightGizmoHover(Point client) {
        // While dragging, the hover stays on the dragged part even if the cursor leaves it. The
        // canvas repaints only when the hovered part changes.
        LightGizmoPart target=LightGizmoDragging ? _lightGizmoDrag:HitLightGizmo(client);
        if(target==_lightGizmoHover) return;
        _lightGizmoHover=target;
        _canvas.Invalidate();
    }
    /// <summary>Draws the editable lighting handles; without graphics it only tracks the area they cover.</summary>
    void DrawLightGizmo(Graphics graphics) {
        if(!TryGetLightGizmo(out LightGizmoGeometry gizmo)) return;
        // The scale never drops below 1, so glyphs are not shrunk below their 96 DPI size on
        // low-DPI displays.
        float scale=Math.Max(1,_canvas.DeviceDpi/96f);
        // Without graphics, each handle point is tracked as a square of 16 scaled DIPs on each
        // side. The array repeats the handle where there is no ground bend or orbit glyph, which
        // adds nothing new to the tracked area.
        if(graphics is null) {
            // Each glyph reaches at most this far from its point.
            float reach=16*scale;
            PointF[] handles=[gizmo.Centre,gizmo.Handle,
                gizmo.Light is{} light&&gizmo.Handle==light?gizmo.Ground:gizmo.Handle,
                gizmo.Orbit??gizmo.Handle];
            foreach(PointF point in handles) {
                T3Track(new PointF(point.X-reach,point.Y-reach));
                T3Track(new PointF(point.X+reach,point.Y+reach));
            }
            return;
        }
        graphics.SmoothingMode=SmoothingMode.AntiAlias;
        Color accent=_editorTheme.Accent;
        using Pen line=new(Color.FromArgb(150,accent),1.25f*scale)
        {
            DashStyle=DashStyle.Dash
        };
        // When the lamp point equals the handle, the dashed line bends: from the centre to the
        // ground point, then from there to the lamp. Otherwise it runs straight from the centre to
        // the handle.
        if(gizmo.Light is{} ground&&gizmo.Handle==ground) {
            graphics.DrawLine(line,gizmo.Centre,gizmo.Ground);
            graphics.DrawLine(line,gizmo.Ground,ground);
        }
        else graphics.DrawLine(line,gizmo.Centre,gizmo.Handle);
        bool lightActive=_lightGizmoHover==LightGizmoPart.Light||_lightGizmoDrag==LightGizmoPart.Light;
        DrawLightHandle(graphics,gizmo.Handle,scale,lightActive);
        // A dot marks the ground point of the light.
        if(gizmo.Light is{} lampGround&&gizmo.Handle==lampGround) {
            float r=3.5f*scale;
            graphics.FillEllipse(_editorPaint.Brush(Color.FromArgb(200,accent)),gizmo.Ground.X-r,gizmo.Ground.Y-r,r*2,r*2);
        }
        if(gizmo.Orbit is{} orbitAt) DrawOrbitHandle(
            graphics,orbitAt,scale,
            _lightGizmoHover==LightGizmoPart.Orbit||_lightGizmoDrag==LightGizmoPart.Orbit);
    }
    void DrawLightHandle(Graphics graphics,PointF at,float scale,bool active) {
        float radius=(active?10:9)*scale;
        // The shadow disc is one scale unit larger in radius and centred two scale units below the
        // handle.
        graphics.FillEllipse(_editorPaint.Brush(Color.FromArgb(70,0,0,0)),at.X-radius-scale,at.Y-radius+scale,(radius+scale)*2,(radius+scale)*2);
        graphics.FillEllipse(_editorPaint.Brush(_editorTheme.Accent),at.X-radius,at.Y-radius,radius*2,radius*2);
        graphics.DrawEllipse(_editorPaint.Pen(Color.White,1.5f*scale),at.X-radius,at.Y-radius,radius*2,radius*2);
        float core=2.6f*scale;
        graphics.FillEllipse(_editorPaint.Brush(Color.White),at.X-core,at.Y-core,core*2,core*2);
        Pen rays=_editorPaint.Pen(Color.White,1.2f*scale);
        // Eight short rays at 45° steps run from radius 4.3 to 6.3 (scaled) around the white core.
        for(int index=0;index<8;index++) {
            (float sine,float cosine)=MathF.SinCos(index*MathF.PI/4);
            graphics.DrawLine(rays,at.X+cosine*4.3f*scale,at.Y+sine*4.3f*scale,at.X+cosine*6.3f*scale,at.Y+sine*6.3f*scale);
        }
    }
    void DrawOrbitHandle(Graphics graphics,PointF at,float scale,bool active) {
        float radius=(active?11:10)*scale;
        graphics.FillEllipse(_editorPaint.Brush(_editorTheme.Button),at.X-radius,at.Y-radius,radius*2,radius*2);
        graphics.DrawEllipse(_editorPaint.Pen(active?_editorTheme.Accent:_editorTheme.Border,1.25f*scale),
            at.X-radius,at.Y-radius,radius*2,radius*2);
        // Two arcs with arrowheads — the orbit symbol.
        float half=5.5f*scale;
        using Pen arc=new(_editorTheme.Text,1.4f*scale)
        {
            CustomEndCap=new AdjustableArrowCap(2.6f,2.6f)
        };
        // Two 120° arcs, starting at 200° and at 20°, sit opposite each other; each ends in an
        // arrow cap.
        graphics.DrawArc(arc,at.X-half,at.Y-half,half*2,half*2,200,120);
        graphics.DrawArc(arc,at.X-half,at.Y-half,half*2,half*2,20,120);
    }
    void BuildLightingInspector(FlowLayoutPanel flow) {
        // A grid keeps the presets within the inspector's width.
        _lightPresets=LightingPresetSwatchGrid.Create(SceneLightPresets.All,"Light");
        _lightPresets.Width=236;
        _lightPresets.SelectedIndexChanged+=(_,_)=>OnLightPresetChanged();
        flow.Controls.Add(_lightPresets);
        _lightCustomize=new(){Text="Customize light",Width=236,Height=InspectorFieldHeightDip};
        // The _syncingInspector guard stops SyncInspector from calling itself again while it sets
        // this checkbox.
        _lightCustomize.CheckedChanged+=(_,_)=>{if(!_syncingInspector)SyncInspector();};
        flow.Controls.Add(_lightCustomize);
        // Each row gives label text, accessible name, minimum, maximum, increment, decimals, a
        // reader and a writer for SceneLighting, and an optional text formatter and parser.
        // Percent rows multiply by 100 on read and divide on write; annotation height is in pixels
        // as stored. MovesLight is set on the first five rows.
        _lightRows=[
            new("Light direction (°)","Light direction",0m,359m,1m,0,l=>l.DirectionDegrees,
                (l,v)=>l with{DirectionDegrees=v},DegreeText,ParseDegrees){MovesLight=true},
            new("Light distance (%)","Light distance",0m,300m,1m,0,l=>l.Distance*100,
                (l,v)=>l with{Distance=v/100},null,null){MovesLight=true},
            new("Light height (%)","Light height",15m,400m,1m,0,l=>l.Height*100,
                (l,v)=>l with{Height=v/100},null,null){MovesLight=true},
            new("Light size (%)","Light size",0m,100m,1m,0,l=>l.Size*100,
                (l,v)=>l with{Size=v/100},null,null){MovesLight=true},
            new("Float height (%)","Image float height",0m,25m,.5m,1,l=>l.Lift*100,
                (l,v)=>l with{Lift=v/100},null,null){MovesLight=true},
            new("Shadow strength (%)","Shadow strength",0m,100m,1m,0,l=>l.Strength*100,
                (l,v)=>l with{Strength=v/100},null,null),
            new("Contact shadow (%)","Contact shadow",0m,100m,1m,0,l=>l.Contact*100,
                (l,v)=>l with{Contact=v/100},null,null),
            new("Surface shading (%)","Surface shading",0m,100m,1m,0,l=>l.Shading*100,
                (l,v)=>l with{Shading=v/100},null,null),
            new("Gloss (%)","Gloss",0m,100m,1m,0,l=>l.Gloss*100,
                (l,v)=>l with{Gloss=v/100},null,null),
            new("Annotation height (px)","Annotation height",0m,64m,1m,0,l=>l.AnnotationLift,
                (l,v)=>l with{AnnotationLift=v},null,null)
        ];
        foreach(LightRow row in _lightRows) {
            row.Label=AddInspectorLabel(flow,row.LabelText);
            // Each field starts at its minimum until SyncLightingInspector writes the real value.
            row.Number=CreateInspectorNumber(row.Minimum,row.Maximum,row.Minimum,row.Increment,row.Decimals);
            row.Number.AccessibleName=row.AccessibleName;
            row.Number.TextFormatter=row.Format;
            row.Number.TextParser=row.Parse;
            row.Number.ValueChanged+=(_,_)=>OnLightRowChanged(row);
            WireInspectorContinuousEdit(row.Number);
            flow.Controls.Add(row.Number);
        }
        _lightTintLabel=AddInspectorLabel(flow,"Shadow color");
        _lightTint=new(){Width=236,AccessibleName="Shadow color"};
        _lightTint.SetItems(["Neutral","Backdrop","Custom"]);
        _lightTint.SelectedIndexChanged+=(_,_)=>OnLightTintChanged();
        flow.Controls.Add(_lightTint);
        _lightTintColor=CreateInspectorActionButton("Choose shadow color…");
        _lightTintColor.Click+=(_,_)=>ChooseLightTintColor();
        flow.Controls.Add(_lightTintColor);
    }
    /// <summary>
    /// Must run after BuildLightingInspector, since it reads each row's Label and Number. Only rows
    /// that move the light end a slider drag through EndLightSliderDrag.
    /// </summary>
    void AttachLightingInspectorSliders() {
        foreach(var row in _lightRows) {
            row.Slider=AttachInspectorParameterSlider(row.Label,row.Number,row.AccessibleName);
            if(row.MovesLight&&row.Slider is{} slider) slider.DragCompleted+=(_,_)=>EndLightSliderDrag();
        }
        _editorToolTip?.SetToolTip(_lightTint,"Backdrop: a deeper shade of the background under the shadow.");
        // _lightRows[^1] is the annotation height row only while that row stays last in the list.
        _editorToolTip?.SetToolTip(_lightRows[^1].Number,"How far annotations float above the image. An object's own height overrides it.");
    }
    void SyncLightingInspector(CanvasVisualStyle style) {
        if(_lightPresets is null) return;
        SceneLighting lighting=style.Lighting;
        bool baseSelected=_editorState.BaseImageSelected;
        _lightPresets.Enabled=baseSelected;
        // No preset is selected while the plain drop shadow is on and lighting is off, or when the
        // lighting is Custom. An id missing from the preset list selects the first swatch.
        _lightPresets.SelectedIndex=style.Shadow&&!lighting.Enabled ? -1 :
            lighting.Preset==SceneLightPreset.Custom ? -1 : Math.Max(0,IndexOfLightPreset(lighting.Preset));
        _lightCustomize!.Enabled=baseSelected;
        foreach(var row in _lightRows) {
            row.Number.Enabled=baseSelected;
            // Values are rounded to the row's decimals and then clamped into the field's range, so
            // a stored height of 0.1 shows as 15, the field's minimum.
            row.Number.Value=Math.Clamp((decimal)Math.Round(row.Read(lighting),row.Decimals),row.Number.Minimum,row.Number.Maximum);
        }
        _lightTint!.Enabled=baseSelected;
        _lightTint.SelectedIndex=Array.IndexOf(LightTints,lighting.Tint);
        _lightTintColor!.Enabled=baseSelected;
    }
    static int IndexOfLightPreset(SceneLightPreset preset) {
        for(int index=0;index<SceneLightPresets.All.Count;index++)
            if(SceneLightPresets.All[index].Id==preset) return index;
        return -1;
    }
    void SetLightingInspectorVisible(bool canvasTarget,CanvasVisualStyle style) {
        if(_lightPresets is null) return;
        // The preset grid shows for any canvas target. The customize box shows only when lighting
        // is on, the rows only when customizing, and the colour button only for a Custom tint.
        bool lightingOn=canvasTarget&&style.Lighting.Enabled;
        _lightPresets.Visible=canvasTarget;
        _lightCustomize!.Visible=lightingOn;
        bool custom=lightingOn&&_lightCustomize.Checked;
        foreach(var row in _lightRows) SetInspectorFieldVisible(row.Label,row.Number,custom);
        SetInspectorFieldVisible(_lightTintLabel!,_lightTint!,custom);
        _lightTintColor!.Visible=custom&&style.Lighting.Tint==SceneShadowTint.Custom;
    }
    /// <summary>Picking a preset applies its lighting in place of the plain drop shadow, so
    /// choosing one takes effect immediately.</summary>
    void OnLightPresetChanged() {
        // Ignores changes made by inspector sync, changes made without the base image selected,
        // and a cleared selection (index -1).
        if(_syncingInspector||!_editorState.BaseImageSelected||_lightPresets!.SelectedIndex<0) return;
        SceneLightPreset preset=SceneLightPresets.All[_lightPresets.SelectedIndex].Id;
        // Shadow=false turns off the plain drop shadow. Any preset other than Off sets an inset of
        // 48 pixels when the canvas had zero or less.
        ApplyInspectorCanvas(style=>style with{
            Lighting=SceneLightPresets.Create(preset,style.Lighting),Shadow=false,
            // A light needs a float height to have anything to light; a preset sets one when
            // the canvas had none, rather than appearing to do nothing.
            InsetPixels=preset!=SceneLightPreset.Off&&style.InsetPixels<=0 ? 48 : style.InsetPixels});
        // SyncInspector runs last, so the rows show the values the preset produced.
        PatchTilt3DFrameLighting();
        SyncInspector();
    }
}
