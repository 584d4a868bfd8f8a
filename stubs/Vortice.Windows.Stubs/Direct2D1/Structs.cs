// Stands in for the unserved Vortice.Direct2D1 package: the D2D1 structures the callers pass
// (layouts from d2d1.h and d2d1_1.h).
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.DCommon;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

[StructLayout(LayoutKind.Sequential)]
public struct RenderTargetProperties
{
    public RenderTargetType Type;
    public PixelFormat PixelFormat;
    public float DpiX;
    public float DpiY;
    public RenderTargetUsage Usage;
    public Vortice.Direct3D.FeatureLevel MinLevel;

    public RenderTargetProperties(PixelFormat pixelFormat)
    {
        PixelFormat = pixelFormat;
    }
}

[StructLayout(LayoutKind.Sequential)]
public struct BitmapProperties
{
    public PixelFormat PixelFormat;
    public float DpiX;
    public float DpiY;

    public BitmapProperties(PixelFormat pixelFormat, float dpiX = 96f, float dpiY = 96f)
    {
        PixelFormat = pixelFormat;
        DpiX = dpiX;
        DpiY = dpiY;
    }
}

[StructLayout(LayoutKind.Sequential)]
public struct BitmapProperties1
{
    public PixelFormat PixelFormat;
    public float DpiX;
    public float DpiY;
    public BitmapOptions BitmapOptions;
    public IntPtr ColorContext;

    public BitmapProperties1(PixelFormat pixelFormat, float dpiX = 96f, float dpiY = 96f, BitmapOptions bitmapOptions = BitmapOptions.None)
    {
        PixelFormat = pixelFormat;
        DpiX = dpiX;
        DpiY = dpiY;
        BitmapOptions = bitmapOptions;
        ColorContext = IntPtr.Zero;
    }
}

[StructLayout(LayoutKind.Sequential)]
public struct RoundedRectangle
{
    public RawRectF Rect;
    public float RadiusX;
    public float RadiusY;

    public RoundedRectangle(RawRectF rect, float radiusX, float radiusY)
    {
        Rect = rect;
        RadiusX = radiusX;
        RadiusY = radiusY;
    }
}

[StructLayout(LayoutKind.Sequential)]
public struct Ellipse
{
    public Vector2 Point;
    public float RadiusX;
    public float RadiusY;

    public Ellipse(Vector2 point, float radiusX, float radiusY)
    {
        Point = point;
        RadiusX = radiusX;
        RadiusY = radiusY;
    }
}

[StructLayout(LayoutKind.Sequential)]
public struct BezierSegment
{
    public Vector2 Point1;
    public Vector2 Point2;
    public Vector2 Point3;
}

[StructLayout(LayoutKind.Sequential)]
public struct ArcSegment
{
    public Vector2 Point;
    public Size Size;
    public float RotationAngle;
    public SweepDirection SweepDirection;
    public ArcSize ArcSize;
}

[StructLayout(LayoutKind.Sequential)]
public struct StrokeStyleProperties
{
    public CapStyle StartCap;
    public CapStyle EndCap;
    public CapStyle DashCap;
    public LineJoin LineJoin;
    public float MiterLimit;
    public DashStyle DashStyle;
    public float DashOffset;
}

/// <summary>D2D1_LAYER_PARAMETERS; the mask and brush are marshalled as pointers when pushed.</summary>
public struct LayerParameters
{
    public RawRectF ContentBounds;
    public ID2D1Geometry? GeometricMask;
    public AntialiasMode MaskAntialiasMode;
    public Matrix3x2 MaskTransform;
    public float Opacity;
    public ID2D1Brush? OpacityBrush;
    public LayerOptions LayerOptions;
}

/// <summary>D2D1_LAYER_PARAMETERS1; the mask is marshalled as a pointer when pushed, the brush and options left null and none.</summary>
public struct LayerParameters1
{
    public RawRectF ContentBounds;
    public ID2D1Geometry? GeometricMask;
    public AntialiasMode MaskAntialiasMode;
    public Matrix3x2 MaskTransform;
    public float Opacity;
}

[StructLayout(LayoutKind.Sequential)]
internal struct LayerParametersNative
{
    public RawRectF ContentBounds;
    public IntPtr GeometricMask;
    public int MaskAntialiasMode;
    public Matrix3x2 MaskTransform;
    public float Opacity;
    public IntPtr OpacityBrush;
    public int LayerOptions;
}
