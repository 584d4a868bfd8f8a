// Stands in for the unserved Vortice.Direct2D1 package: ID2D1DeviceContext called through its COM vtable (d2d1.dll).
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Mathematics;
using VorticeStubs;

namespace Vortice.Direct2D1;

[Guid("e8f7fe7a-191c-466d-ad95-975678bda998")]
public unsafe class ID2D1DeviceContext : ID2D1RenderTarget
{
    public ID2D1DeviceContext(IntPtr nativePtr) : base(nativePtr) { }

    public ID2D1Bitmap1 CreateBitmap(SizeI size, IntPtr sourceData, uint pitch, BitmapProperties1 bitmapProperties)
    {
        IntPtr bitmap;
        ((delegate* unmanaged[Stdcall]<IntPtr, SizeI, void*, uint, BitmapProperties1*, IntPtr*, int>)this[57])(NativePointer, size, (void*)sourceData, pitch, &bitmapProperties, &bitmap).Check();
        return new ID2D1Bitmap1(bitmap);
    }

    public ID2D1Bitmap1 CreateBitmapFromDxgiSurface(Vortice.DXGI.IDXGISurface surface, BitmapProperties1 bitmapProperties)
    {
        IntPtr bitmap;
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, BitmapProperties1*, IntPtr*, int>)this[62])(NativePointer, surface.NativePointer, &bitmapProperties, &bitmap).Check();
        return new ID2D1Bitmap1(bitmap);
    }

    public ID2D1Effect CreateEffect(Guid effectId)
    {
        IntPtr effect;
        ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, int>)this[63])(NativePointer, &effectId, &effect).Check();
        return new ID2D1Effect(effect);
    }

    /// <summary>
    /// Set-only in this stub, unlike Vortice, whose Target can also be read back through GetTarget.
    /// </summary>
    public ID2D1Image? Target
    {
        set => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, void>)this[74])(NativePointer, value.Ptr());
    }

    public void DrawImage(ID2D1Image image, InterpolationMode interpolationMode = InterpolationMode.Linear, CompositeMode compositeMode = CompositeMode.SourceOver)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, Vector2*, RawRectF*, InterpolationMode, CompositeMode, void>)this[83])(NativePointer, image.Ptr(), null, null, interpolationMode, compositeMode);
    }

    public void DrawBitmap(ID2D1Bitmap bitmap, RawRectF? destinationRectangle, float opacity, InterpolationMode interpolationMode, RawRectF? sourceRectangle, Matrix4x4? perspectiveTransform)
    {
        RawRectF destination = destinationRectangle ?? default, source = sourceRectangle ?? default;
        Matrix4x4 perspective = perspectiveTransform ?? default;
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, RawRectF*, float, InterpolationMode, RawRectF*, Matrix4x4*, void>)this[85])(
            NativePointer, bitmap.Ptr(),
            destinationRectangle.HasValue ? &destination : null,
            opacity, interpolationMode,
            sourceRectangle.HasValue ? &source : null,
            perspectiveTransform.HasValue ? &perspective : null);
    }

    public void PushLayer(LayerParameters1 layerParameters, ID2D1Layer? layer)
    {
        var native = new LayerParametersNative
        {
            ContentBounds = layerParameters.ContentBounds,
            GeometricMask = layerParameters.GeometricMask.Ptr(),
            MaskAntialiasMode = (int)layerParameters.MaskAntialiasMode,
            MaskTransform = layerParameters.MaskTransform,
            Opacity = layerParameters.Opacity,
        };
        ((delegate* unmanaged[Stdcall]<IntPtr, LayerParametersNative*, IntPtr, void>)this[86])(NativePointer, &native, layer.Ptr());
    }
}
