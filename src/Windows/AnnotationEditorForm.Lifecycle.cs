using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>The window now has its handle and is on screen: the glass backdrop can be applied to it.</summary>
    private void OnEditorShownForBackdrop(object? sender, EventArgs eventArgs)
    {
        if (_closing || IsDisposed)
        {
            return;
        }

        AeroGlass.ApplyGlassTree(this);
    }

    /// <summary>
    /// On the GDI path the canvas paints a display-sized copy of the preview; when the first
    /// preview arrived before the window was shown, that copy is made now rather than on the
    /// first resize.
    /// </summary>
    private void OnEditorCpuVisibleForFirstPreviewBudget(object? sender, EventArgs eventArgs)
    {
        if (_closing || UsesGpuPreview || _previewBitmap is null)
        {
            return;
        }

        QueueDisplayPreviewCacheRefresh();
    }

    /// <summary>Keyboard shortcuts go to the canvas from the start, and the command palette is built at the next idle.</summary>
    private void OnEditorFormShown(object? sender, EventArgs eventArgs)
    {
        if (_closing || IsDisposed)
        {
            return;
        }

        _canvas.Focus();
        PrewarmCommandPaletteWhenIdle();
    }

    /// <summary>The editor leaves the static theme event so the closed form is not kept alive by it.</summary>
    private void OnEditorFormClosed(object? sender, FormClosedEventArgs eventArgs)
    {
        EditorThemePalette.AppearanceChanged -= OnAppearanceChanged;
        Application.Idle -= PrewarmCommandPalette;
    }

    /// <summary>A new default theme was confirmed: this editor recolours itself live.</summary>
    private void OnAppearanceChanged(EditorThemePreference preference)
    {
        if (_closing || IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(() => OnAppearanceChanged(preference));
            return;
        }

        _settings.EditorTheme = preference;
        ApplyEditorTheme();
    }
}
