using GaldaVio.Core;
using GaldaVio.Windows;

namespace GaldaVio.Imaging;

/// <summary>
/// Quick Capture brand dressing. Dressing turns on only when the user opted in <i>and</i> a default
/// brand Kit exists; with either missing Quick Capture keeps its clean rendering.
/// </summary>
internal static class QuickCaptureBrand
{
    /// <summary>
    /// The capture-wide rule: the default brand Kit's custom Look, or <c>null</c> when Quick Capture
    /// stays undressed — pref off, no default brand set, or any failure reading it (a capture never
    /// fails because branding could not load; it degrades to undressed).
    /// </summary>
    public static CanvasVisualStyle Resolve(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        BrandKit? brand;
        // The assignment sits inside the condition, so the default brand is looked up only after
        // the opt-in check passes; with the pref off, settings are never read for a brand.
        if (!settings.BrandLookOnQuickCaptures || (brand = BrandKits.FindDefault(settings)) is null)
        {
            return null;
        }

        try
        {
            byte[]? background = BrandKits.LoadBackgroundPng(brand, new AppPaths(), true);
            return BrandKits.ToScreenshot(brand, CanvasVisualStyle.Default, background);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            UiWorkJournal.Report("quick-capture-brand", ex);
            return null;
        }
    }

    /// <summary>
    /// With no brand in force and a plain frame supplied, return that plain frame unchanged. Otherwise
    /// render through <see cref="Render(EnhancedRenderGraph, ExportRecipe, CanvasVisualStyle)"/>, which
    /// dresses the capture with the brand and falls back to the plain frame on failure.
    /// </summary>
    public static RenderedFrame RenderQuick(EnhancedRenderGraph graph, ExportRecipe recipe, AppSettings settings, RenderedFrame? plain = null)
    {
        CanvasVisualStyle? brand = Resolve(settings);
        // Render runs whenever a brand Look resolved, or when no plain frame was supplied (it then
        // renders the plain image itself); only a null brand with a supplied plain frame reuses
        // that frame unchanged.
        return brand is not null || plain is null ? Render(graph, recipe, brand) : plain;
    }

    /// <summary>
    /// Dress a decoded capture with an explicit brand Look. <c>null</c> is the identity passthrough, so
    /// undressed output never changes. The compose path goes through <see cref="AnnotationCompositor"/>.
    /// Faults degrade to the plain frame with a journal entry.
    /// </summary>
    public static RenderedFrame Render(EnhancedRenderGraph graph, ExportRecipe recipe, CanvasVisualStyle brand)
    {
        ArgumentNullException.ThrowIfNull(graph);
        if (brand is null)
        {
            return ImageTransformPipeline.Render(graph, recipe);
        }

        try
        {
            // The document starts from the original captured frame, and only its canvas style is
            // swapped for the brand Look.
            var document = EditableProjectDocument.Create(graph.Original.Frame) with { CanvasStyle = brand };
            using var resources = new AnnotationNativeRenderResources();
            return AnnotationCompositor.Render(
                document,
                recipe,
                (_, baseRecipe) => ImageTransformPipeline.Render(graph, baseRecipe),
                resources,
                null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            UiWorkJournal.Report("quick-capture-brand", ex);
            // On failure the output matches the null-brand path, so a broken brand yields the same
            // frame as branding off.
            return ImageTransformPipeline.Render(graph, recipe);
        }
    }
}
