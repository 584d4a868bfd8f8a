using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// Saves the finished image as a PNG file: the document rendered at the editor's output
    /// scale and upscaler, written where the user picks.
    /// </summary>
    private async void ExportPng()
    {
        if (_closing || !ConfirmPrivacyFlattening())
        {
            return;
        }

        using var dialog = new SaveFileDialog
        {
            AutoUpgradeEnabled = true,
            Filter = "PNG image (*.png)|*.png",
            DefaultExt = "png",
            AddExtension = true,
            FileName = SanitizeFriendlyFileName(_editorFileName) + ".png",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var path = dialog.FileName;
        var document = _document;
        var recipe = CreateEditorPreviewRecipe();
        try
        {
            UpdateToolStatus("Exporting PNG…", true);
            SetEditorBusy(true);
            try
            {
                var rendered = await RunEditorWorkerAsync(() => _renderSession.Render(document, recipe));
                var png = await RunEditorWorkerAsync(() => PngEncoder.Encode(rendered));
                await File.WriteAllBytesAsync(path, png, _editorLifetime.Token);
            }
            finally
            {
                SetEditorBusy(false);
            }

            if (_closing)
            {
                return;
            }

            UpdateToolStatus("Exported " + Path.GetFileName(path) + ".", true);
            await ShowEditorSuccessAsync();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ReportEditorWorkFailure("export-png", exception);
            if (_closing)
            {
                return;
            }

            EditorNoticeDialog.Show(this, exception.Message, "Export unavailable",
                MessageBoxButtons.OK, MessageBoxIcon.Warning, _editorTheme);
        }
    }

    /// <summary>
    /// Copying or exporting bakes every layer into the pixels. Blurred and pixelated areas can
    /// sometimes be read back, so when the image holds any, the user confirms first; solid
    /// covers need no confirmation.
    /// </summary>
    private bool ConfirmPrivacyFlattening()
    {
        if (!_document.Objects.OfType<PrivacyAnnotation>().Any(privacy => !privacy.IsOpaqueCover))
        {
            return true;
        }

        return EditorNoticeDialog.Show(
            this,
            "Blurred or pixelated areas are flattened into the image. Blur and pixelation can sometimes be reversed; use a solid cover for passwords and other secrets. Continue?",
            "Blurred areas in the image",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            _editorTheme) == DialogResult.Yes;
    }
}
