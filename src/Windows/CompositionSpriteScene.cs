/*
 * Builds a small DirectComposition visual tree from the shared compositor device and shows a
 * bitmap's pixels in it. A root visual carries position, clip and a show/hide effect group. Its
 * single child visual carries the bitmap surface, an opacity effect group and a scale transform.
 * Each object created in Initialize is recorded through Own and released in reverse order on
 * Dispose. The surface is kept apart from that list because ReplacePixels can swap it at any time.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using Vortice;
using Vortice.DirectComposition;

namespace GaldaVio.Windows;

/// <summary>Composition visual tree showing uploaded bitmap pixels.</summary>
internal sealed class CompositionSpriteScene : IDisposable
{
    /// <summary>
    /// Surface currently shown by Content; the old one is disposed only after a replacement has
    /// been set, or on Dispose.
    /// </summary>
    private IDCompositionSurface _surface;
    public IDCompositionVisual Root { get; private set; }
    public IDCompositionVisual Content { get; private set; }
    public IDCompositionEffectGroup Visibility { get; private set; }
    public IDCompositionEffectGroup Opacity { get; private set; }
    public IDCompositionScaleTransform Scale { get; private set; }
    public IDCompositionRotateTransform Rotation { get; private set; }
    private readonly List<IDisposable> _resources = [];

    public CompositionSpriteScene(Bitmap pixels)
    {
        try
        {
            Initialize(pixels);
        }
        catch
        {
            // If any creation or setup step throws, the objects already added to _resources are
            // released before the exception continues.
            Dispose();
            throw;
        }
    }

    private void Initialize(Bitmap pixels)
    {
        var device = MotionCompositor.CompositionDevice;
        device.CreateVisual(out var root).CheckError();
        Root = Own(root);
        device.CreateVisual(out var content).CheckError();
        Content = Own(content);
        device.CreateEffectGroup(out var visibility).CheckError();
        Visibility = Own(visibility);
        device.CreateEffectGroup(out var opacity).CheckError();
        Opacity = Own(opacity);
        device.CreateScaleTransform(out var scale).CheckError();
        Scale = Own(scale);
        device.CreateRotateTransform(out var rotation).CheckError();
        Rotation = Own(rotation);

        // Hiding goes through Visibility on the root and fading through Opacity on the child, so
        // Place can hide the sprite without touching an opacity animation on Content.
        Root.SetEffect(Visibility).CheckError();
        Content.SetEffect(Opacity).CheckError();
        Content.SetTransform(Scale).CheckError();
        Root.AddVisual(Content, true, null).CheckError();
        ReplacePixels(pixels);
        Content.SetBitmapInterpolationMode(BitmapInterpolationMode.Linear).CheckError();
        Scale.SetScaleX(1f).CheckError();
        Scale.SetScaleY(1f).CheckError();
        Opacity.SetOpacity(1f).CheckError();
    }

    private T Own<T>(T resource) where T : IDisposable
    {
        _resources.Add(resource);
        return resource;
    }

    public void ReplacePixels(Bitmap pixels)
    {
        var surface = MotionCompositor.UploadSurface(pixels);
        try
        {
            // The new surface is installed before the old one is disposed; if SetContent throws,
            // only the new surface is released and the old one stays shown.
            Content.SetContent(surface).CheckError();
        }
        catch
        {
            surface.Dispose();
            throw;
        }
        _surface?.Dispose();
        _surface = surface;
    }

    public void Place(PointF location, RectangleF visible, bool shown)
    {
        Root.SetOffsetX(location.X).CheckError();
        Root.SetOffsetY(location.Y).CheckError();
        // RawRectF takes edges rather than a size: a visible rectangle at (0,0) measuring 50×30
        // becomes left 0, top 0, right 50, bottom 30.
        Root.SetClip(new RawRectF(visible.Left, visible.Top, visible.Right, visible.Bottom)).CheckError();
        Visibility.SetOpacity(shown ? 1f : 0f).CheckError();
    }

    public void Dispose()
    {
        for (var index = _resources.Count - 1; index >= 0; index--)
        {
            _resources[index].Dispose();
        }
        _resources.Clear();
        _surface?.Dispose();
        _surface = null;
    }
}
