/*
 * Defines an editing rectangle that tolerates negative sizes and the abstract base record for
 * annotation objects, which is serialized polymorphically with a "kind" discriminator. The base
 * record turns raw init-only settings into effective values by clamping or defaulting them, and
 * maps points between unrotated local space and rotated visual space around the center of Bounds.
 * Each derived record supplies Bounds, and the rotation, visual-bounds and center members all read
 * from it.
 */
using System;
using System.Text.Json.Serialization;

namespace GaldaVio.Core;

/// <summary>
/// Editing rectangle. Width/Height can be negative; <see cref="Normalize"/> returns the
/// equivalent rectangle with non-negative size.
/// </summary>
/// <param name="X">X coordinate.</param>
/// <param name="Y">Y coordinate.</param>
/// <param name="Width">Width value.</param>
/// <param name="Height">Height value.</param>
readonly record struct AnnotationRect(double X, double Y, double Width, double Height)
{
/// <summary>
/// A negative size means the rectangle extends back from X/Y: X=10, Width=-4 gives Left 6 and Right
/// 10.
/// </summary>
public double Left => Width >= 0 ? X : X + Width;
    public double Top => Height >= 0 ? Y : Y + Height;
    public double Right => Width >= 0 ? X + Width : X;
    public double Bottom => Height >= 0 ? Y + Height : Y;
    /// <summary>
    /// Either side shorter than half a unit, in either direction, makes the rectangle count as
    /// empty.
    /// </summary>
    public bool IsEmpty => Math.Abs(Width) < 0.5 || Math.Abs(Height) < 0.5;

public AnnotationRect Normalize() =>
        new(Left, Top, Math.Abs(Width), Math.Abs(Height));

/// <summary>
/// The result is always normalized, so offsetting also flips any negative size to positive.
/// </summary>
public AnnotationRect Offset(double x, double y)
    {
var normalized = Normalize();
return normalized with { X = normalized.X + x, Y = normalized.Y + y };
}

/// <summary>
/// Edges are inclusive, and the tolerance widens every side by the same amount.
/// </summary>
public bool Contains(AnnotationPoint point, double tolerance = 0.0)
    {
        var normalized = Normalize();
        return point.X >= normalized.Left - tolerance &&
            point.X <= normalized.Right + tolerance &&
            point.Y >= normalized.Top - tolerance &&
            point.Y <= normalized.Bottom + tolerance;
}

/// <summary>
/// Floor on the near edges and ceiling on the far edges cover every partly touched pixel, so Left
/// 2.3 and Right 5.1 give columns 2 to 6. Clamping to 0..maximum can collapse a rectangle lying
/// outside the image to zero size at an edge.
/// </summary>
public ImagePixelRect ToPixelRect(int maximumWidth, int maximumHeight)
{
var normalized = Normalize();
var left = Math.Clamp((int)Math.Floor(normalized.Left), 0, maximumWidth);
var top = Math.Clamp((int)Math.Floor(normalized.Top), 0, maximumHeight);
var right = Math.Clamp((int)Math.Ceiling(normalized.Right), 0, maximumWidth);
var bottom = Math.Clamp((int)Math.Ceiling(normalized.Bottom), 0, maximumHeight);
return new ImagePixelRect(left, top, right, bottom);
}
}

/// <summary>Abstract annotation item.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(RectangleAnnotation), typeDiscriminator: "rectangle")]
[JsonDerivedType(typeof(EllipseAnnotation), typeDiscriminator: "ellipse")]
[JsonDerivedType(typeof(LineAnnotation), typeDiscriminator: "line")]
[JsonDerivedType(typeof(ArrowAnnotation), typeDiscriminator: "arrow")]
[JsonDerivedType(typeof(TextAnnotation), typeDiscriminator: "text")]
[JsonDerivedType(typeof(FreehandAnnotation), typeDiscriminator: "freehand")]
[JsonDerivedType(typeof(HighlightAnnotation), typeDiscriminator: "highlight")]
[JsonDerivedType(typeof(CounterAnnotation), typeDiscriminator: "counter")]
[JsonDerivedType(typeof(PrivacyAnnotation), typeDiscriminator: "privacy")]
[JsonDerivedType(typeof(SpotlightAnnotation), typeDiscriminator: "spotlight")]
[JsonDerivedType(typeof(LoupeAnnotation), typeDiscriminator: "loupe")]
[JsonDerivedType(typeof(RulerAnnotation), typeDiscriminator: "ruler")]
[JsonDerivedType(typeof(ImageLayerAnnotation), typeDiscriminator: "image")]
[JsonDerivedType(typeof(CursorAnnotation), typeDiscriminator: "cursor")]
abstract partial record AnnotationObject(Guid Id)
{
public abstract AnnotationRect Bounds { get; }

public double Depth { get; init; }

[JsonIgnore]
public double EffectiveDepth => this is PrivacyAnnotation or SpotlightAnnotation or LoupeAnnotation
        ? 0
        : Tilt3DSettings.Clamp(Depth, 0, 512, 0);

public Tilt3DObjectShadowMode Shadow3DMode { get; init; }

public double? Shadow3DOpacity { get; init; }

public double? Shadow3DSoftness { get; init; }

public double? Shadow3DDistance { get; init; }

[JsonIgnore]
public Tilt3DLayerShadow EffectiveShadow3D =>
        Tilt3DLayerShadow.Create(Shadow3DMode, Shadow3DOpacity, Shadow3DSoftness, Shadow3DDistance);

public byte? OpacityAlpha { get; init; }

public double FeatherRadius { get; init; }

public double CornerRadius { get; init; }

/// <summary>
/// WhenWritingDefault leaves false or zero values out of the JSON, so a document without these
/// fields reads back with the same defaults.
/// </summary>
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
public bool HandDrawn { get; init; }

[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
public bool OnScene { get; init; }

[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
public bool BehindDevice { get; init; }

[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
public double RotationDegrees { get; init; }

/// <summary>
/// Only object families with predictable handle/shape geometry participate in annotation
/// rotation.
/// </summary>
[JsonIgnore]
public bool SupportsRotation => this is RectangleAnnotation or EllipseAnnotation or TextAnnotation or
        HighlightAnnotation or ImageLayerAnnotation or CursorAnnotation or CounterAnnotation or
        FreehandAnnotation;

[JsonIgnore]
public double EffectiveRotationDegrees
    {
get
        {
// Zero, NaN, infinite and unsupported object types all produce no rotation.
if (RotationDegrees == 0 || !double.IsFinite(RotationDegrees) || !SupportsRotation)
            {
return 0;
        }
// IEEERemainder yields [-180, 180], and the adjustment maps -180 to 180, giving the range (-180,
// 180]. For example, 370 gives 10, and 540 gives -180, which becomes 180.
var normalized = Math.IEEERemainder(RotationDegrees, 360);
return normalized <= -180 ? normalized + 360 : normalized;
}
}

[JsonIgnore]
public AnnotationPoint RotationCenter
    {
get
        {
var normalized = Bounds.Normalize();
return new(
normalized.Left + normalized.Width / 2d,
normalized.Top + normalized.Height / 2d);
}
}

/// <summary>
/// Maps an unrotated / layer-local annotation point into its visible rotated position.
/// </summary>
public AnnotationPoint ToVisual(AnnotationPoint point) =>
        Turn(point, EffectiveRotationDegrees);

/// <summary>Inverse mapping for hit tests and handle reconstruction.</summary>
public AnnotationPoint ToLocal(AnnotationPoint point) =>
        Turn(point, -EffectiveRotationDegrees);

private AnnotationPoint Turn(AnnotationPoint point, double degrees)
    {
if (degrees == 0)
        {
return point;
}
// The center comes from unrotated Bounds, so it is the same for ToVisual and ToLocal, and turning
// by +d then -d returns the original point.
var center = RotationCenter;
var (sin, cos) = Math.SinCos(degrees * Math.PI / 180);
var dx = point.X - center.X;
var dy = point.Y - center.Y;
return new(
center.X + dx * cos - dy * sin,
center.Y + dx * sin + dy * cos);
}

[JsonIgnore]
public AnnotationRect VisualBounds
    {
get
        {
var normalized = Bounds.Normalize();
var degrees = EffectiveRotationDegrees;
if (degrees == 0)
            {
return normalized;
        }
var (sin, cos) = Math.SinCos(degrees * Math.PI / 180);
// This is the axis-aligned box around the rotated rectangle. A 10x20 rectangle at 90 degrees
// becomes 20x10 and is recentered on the same midpoint.
var width = normalized.Width * Math.Abs(cos) + normalized.Height * Math.Abs(sin);
var height = normalized.Width * Math.Abs(sin) + normalized.Height * Math.Abs(cos);
return new(
normalized.Left + (normalized.Width - width) / 2d,
normalized.Top + (normalized.Height - height) / 2d,
width,
height);
}
}

/// <summary>
/// A missing opacity means fully opaque.
/// </summary>
[JsonIgnore]
public byte EffectiveOpacityAlpha => OpacityAlpha ?? 255;

/// <summary>
/// The feather radius is kept within 0..256 no matter what was stored.
/// </summary>
[JsonIgnore]
public double EffectiveFeatherRadius => Math.Clamp(FeatherRadius, 0, 256);

/// <summary>
/// The corner radius is kept within 0..512.
/// </summary>
[JsonIgnore]
public double EffectiveCornerRadius => Math.Clamp(CornerRadius, 0, 512);
}

/// <summary>Filled and/or stroked rectangle.</summary>
sealed record RectangleAnnotation(
Guid Id,
AnnotationRect Rect,
uint StrokeBgra,
double StrokeWidth,
uint FillBgra,
bool Filled) : AnnotationObject(Id)
{
/// <summary>
/// Normalizing here lets rotation, hit tests and pixel conversion rely on non-negative width and
/// height.
/// </summary>
public override AnnotationRect Bounds => Rect.Normalize();
}
