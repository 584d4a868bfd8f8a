// Stands in for the unserved Vortice.Direct2D1 package: ID2D1RenderTarget called through its COM vtable (d2d1.dll).
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Mathematics;
using VorticeStubs;

namespace Vortice.Direct2D1;

[Guid("2cd90694-12e2-11dc-9fed-001143a055f9")]
public unsafe class ID2D1RenderTarget : ID2D1Resource
{
    public ID2D1RenderTarget(IntPtr nativePtr) : base(nativePtr) { }

    public ID2D1Bitmap CreateBitmap(SizeI size, IntPtr srcData, uint pitch, BitmapProperties bitmapProperties)
    {
        IntPtr bitmap;
        ((delegate* unmanaged[Stdcall]<IntPtr, SizeI, void*, uint, BitmapProperties*, IntPtr*, int>)this[4])(NativePointer, size, (void*)srcData, pitch, &bitmapProperties, &bitmap).Check();
        return new ID2D1Bitmap(bitmap);
    }

    public ID2D1SolidColorBrush CreateSolidColorBrush(Color4 color)
    {
        IntPtr brush;
        ((delegate* unmanaged[Stdcall]<IntPtr, Color4*, void*, IntPtr*, int>)this[8])(NativePointer, &color, null, &brush).Check();
        return new ID2D1SolidColorBrush(brush);
    }

    public ID2D1Layer CreateLayer(Size? size = null)
    {
        Size value = size ?? default;
        IntPtr layer;
        ((delegate* unmanaged[Stdcall]<IntPtr, Size*, IntPtr*, int>)this[13])(NativePointer, size.HasValue ? &value : null, &layer).Check();
        return new ID2D1Layer(layer);
    }

    public void DrawLine(Vector2 point0, Vector2 point1, ID2D1Brush brush, float strokeWidth = 1f, ID2D1StrokeStyle? strokeStyle = null)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, Vector2, Vector2, IntPtr, float, IntPtr, void>)this[15])(NativePointer, point0, point1, brush.Ptr(), strokeWidth, strokeStyle.Ptr());
    }

    public void DrawRectangle(RawRectF rect, ID2D1Brush brush, float strokeWidth = 1f, ID2D1StrokeStyle? strokeStyle = null)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, RawRectF*, IntPtr, float, IntPtr, void>)this[16])(NativePointer, &rect, brush.Ptr(), strokeWidth, strokeStyle.Ptr());
    }

    public void FillRectangle(RawRectF rect, ID2D1Brush brush)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, RawRectF*, IntPtr, void>)this[17])(NativePointer, &rect, brush.Ptr());
    }

    public void DrawRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush, float strokeWidth = 1f, ID2D1StrokeStyle? strokeStyle = null)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, RoundedRectangle*, IntPtr, float, IntPtr, void>)this[18])(NativePointer, &roundedRect, brush.Ptr(), strokeWidth, strokeStyle.Ptr());
    }

    public void FillRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, RoundedRectangle*, IntPtr, void>)this[19])(NativePointer, &roundedRect, brush.Ptr());
    }

    public void DrawEllipse(Ellipse ellipse, ID2D1Brush brush, float strokeWidth = 1f, ID2D1StrokeStyle? strokeStyle = null)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, Ellipse*, IntPtr, float, IntPtr, void>)this[20])(NativePointer, &ellipse, brush.Ptr(), strokeWidth, strokeStyle.Ptr());
    }

    public void FillEllipse(Ellipse ellipse, ID2D1Brush brush)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, Ellipse*, IntPtr, void>)this[21])(NativePointer, &ellipse, brush.Ptr());
    }

    public void DrawGeometry(ID2D1Geometry geometry, ID2D1Brush brush, float strokeWidth = 1f, ID2D1StrokeStyle? strokeStyle = null)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr, float, IntPtr, void>)this[22])(NativePointer, geometry.Ptr(), brush.Ptr(), strokeWidth, strokeStyle.Ptr());
    }

    public void FillGeometry(ID2D1Geometry geometry, ID2D1Brush brush, ID2D1Brush? opacityBrush = null)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr, IntPtr, void>)this[23])(NativePointer, geometry.Ptr(), brush.Ptr(), opacityBrush.Ptr());
    }

    public void DrawBitmap(ID2D1Bitmap bitmap, float opacity, BitmapInterpolationMode interpolationMode)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, RawRectF*, float, BitmapInterpolationMode, RawRectF*, void>)this[26])(NativePointer, bitmap.Ptr(), null, opacity, interpolationMode, null);
    }

    public void DrawBitmap(ID2D1Bitmap bitmap, RawRectF destinationRectangle, float opacity, BitmapInterpolationMode interpolationMode, RawRectF sourceRectangle)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, RawRectF*, float, BitmapInterpolationMode, RawRectF*, void>)this[26])(NativePointer, bitmap.Ptr(), &destinationRectangle, opacity, interpolationMode, &sourceRectangle);
    }

    public void DrawTextLayout(Vector2 origin, Vortice.DirectWrite.IDWriteTextLayout textLayout, ID2D1Brush defaultForegroundBrush, DrawTextOptions options = DrawTextOptions.None)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, Vector2, IntPtr, IntPtr, DrawTextOptions, void>)this[28])(NativePointer, origin, textLayout.Ptr(), defaultForegroundBrush.Ptr(), options);
    }

    public Matrix3x2 Transform
    {
        get
        {
            Matrix3x2 transform;
            ((delegate* unmanaged[Stdcall]<IntPtr, Matrix3x2*, void>)this[31])(NativePointer, &transform);
            return transform;
        }
        set => ((delegate* unmanaged[Stdcall]<IntPtr, Matrix3x2*, void>)this[30])(NativePointer, &value);
    }

    /// <summary>
    /// Set-only in this stub, unlike Vortice, which also reads the mode back through
    /// GetAntialiasMode.
    /// </summary>
    public AntialiasMode AntialiasMode
    {
        set => ((delegate* unmanaged[Stdcall]<IntPtr, AntialiasMode, void>)this[32])(NativePointer, value);
    }

    /// <summary>
    /// Set-only in this stub, unlike Vortice, which also reads the mode back through
    /// GetTextAntialiasMode.
    /// </summary>
    public TextAntialiasMode TextAntialiasMode
    {
        set => ((delegate* unmanaged[Stdcall]<IntPtr, TextAntialiasMode, void>)this[34])(NativePointer, value);
    }

    public void SetTags(ulong tag1, ulong tag2) => ((delegate* unmanaged[Stdcall]<IntPtr, ulong, ulong, void>)this[38])(NativePointer, tag1, tag2);

    public void PushLayer(LayerParameters layerParameters, ID2D1Layer? layer)
    {
        var native = new LayerParametersNative
        {
            ContentBounds = layerParameters.ContentBounds,
            GeometricMask = layerParameters.GeometricMask.Ptr(),
            MaskAntialiasMode = (int)layerParameters.MaskAntialiasMode,
            MaskTransform = layerParameters.MaskTransform,
            Opacity = layerParameters.Opacity,
            OpacityBrush = layerParameters.OpacityBrush.Ptr(),
            LayerOptions = (int)layerParameters.LayerOptions,
        };
        ((delegate* unmanaged[Stdcall]<IntPtr, LayerParametersNative*, IntPtr, void>)this[40])(NativePointer, &native, layer.Ptr());
    }

    public void PopLayer() => ((delegate* unmanaged[Stdcall]<IntPtr, void>)this[41])(NativePointer);

    public void PushAxisAlignedClip(RawRectF clipRect, AntialiasMode antialiasMode)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, RawRectF*, AntialiasMode, void>)this[45])(NativePointer, &clipRect, antialiasMode);
    }

    public void PopAxisAlignedClip() => ((delegate* unmanaged[Stdcall]<IntPtr, void>)this[46])(NativePointer);

    public void Clear(Color4? clearColor)
    {
        Color4 color = clearColor ?? default;
        ((delegate* unmanaged[Stdcall]<IntPtr, Color4*, void>)this[47])(NativePointer, clearColor.HasValue ? &color : null);
    }

    public void BeginDraw() => ((delegate* unmanaged[Stdcall]<IntPtr, void>)this[48])(NativePointer);

    public Result EndDraw()
    {
        return ((delegate* unmanaged[Stdcall]<IntPtr, ulong*, ulong*, int>)this[49])(NativePointer, null, null);
    }

    public Result EndDraw(out ulong tag1, out ulong tag2)
    {
        ulong first, second;
        Result result = ((delegate* unmanaged[Stdcall]<IntPtr, ulong*, ulong*, int>)this[49])(NativePointer, &first, &second);
        tag1 = first;
        tag2 = second;
        return result;
    }

    public void SetDpi(float dpiX, float dpiY) => ((delegate* unmanaged[Stdcall]<IntPtr, float, float, void>)this[51])(NativePointer, dpiX, dpiY);

    public void GetDpi(out float dpiX, out float dpiY)
    {
        float x, y;
        ((delegate* unmanaged[Stdcall]<IntPtr, float*, float*, void>)this[52])(NativePointer, &x, &y);
        dpiX = x;
        dpiY = y;
    }
}
