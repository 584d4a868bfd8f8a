using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.WIC;

namespace GaldaVio.Imaging;

/// <summary>
/// The native factories one annotation render uses (WIC, Direct2D, DirectWrite and its font
/// collection), plus the caches kept between renders: shadow masks, the presentation backdrop and
/// the held card. Not safe for concurrent use.
/// </summary>
internal sealed class AnnotationNativeRenderResources : IDisposable
{
    private bool _disposed;

    public AnnotationNativeRenderResources()
    {
        WicFactory = new IWICImagingFactory();
        D2DFactory = D2D1.D2D1CreateFactory<ID2D1Factory1>(Vortice.Direct2D1.FactoryType.SingleThreaded);
        DWriteFactory = DWrite.DWriteCreateFactory<IDWriteFactory>(Vortice.DirectWrite.FactoryType.Shared);
        FontCollection = CreateFontCollection(DWriteFactory);
    }

    public IWICImagingFactory WicFactory { get; }

    public ID2D1Factory1 D2DFactory { get; }

    public IDWriteFactory DWriteFactory { get; }

    public IDWriteFontCollection FontCollection { get; }

    /// <summary>Shadow masks of the last render, reused while their groups are unchanged.</summary>
    public AnnotationCompositor.AnnotationShadowMask[] AnnotationShadowMasks { get; set; } = [];

    public AnnotationCompositor.PresentationBackdrop? PresentationBackdrop { get; set; }

    public HeldAnnotatedCard? HeldCard { get; set; }

    /// <summary>The font collection annotation text is laid out with: the fonts installed on the system.</summary>
    public static IDWriteFontCollection CreateFontCollection(IDWriteFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        return factory.GetSystemFontCollection(false);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        AnnotationShadowMasks = [];
        PresentationBackdrop = null;
        HeldCard = null;
        FontCollection.Dispose();
        DWriteFactory.Dispose();
        D2DFactory.Dispose();
        WicFactory.Dispose();
    }
}
