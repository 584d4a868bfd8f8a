using System.Drawing;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>Layers whose size the quick style bar's Small / Medium / Large can set.</summary>
    private static bool SupportsQuickSize(AnnotationObject annotation) =>
        ToolForAnnotation(annotation).HasValue && GetUniversalObjectSize(annotation).HasValue;

    /// <summary>Slider steps for a number box: one step per increment across its range.</summary>
    private static int NumericSliderValueRange(ModernNumberBox numberBox)
    {
        decimal increment = numberBox.Increment > 0 ? numberBox.Increment : 1;
        return (int)Math.Max(1, Math.Round((numberBox.Maximum - numberBox.Minimum) / increment));
    }

    /// <summary>The slider step that shows <paramref name="value"/> of the number box.</summary>
    private static int NumericSliderValue(decimal value, ModernNumberBox numberBox)
    {
        decimal increment = numberBox.Increment > 0 ? numberBox.Increment : 1;
        decimal clamped = Math.Clamp(value, numberBox.Minimum, numberBox.Maximum);
        return Math.Clamp((int)Math.Round((clamped - numberBox.Minimum) / increment), 0, NumericSliderValueRange(numberBox));
    }

    /// <summary>Moves the slider to the number box's value, unless the user is dragging it.</summary>
    private static void SyncInspectorParameterSlider(ModernSlider slider, ModernNumberBox numberBox)
    {
        if (slider.IsDragging)
        {
            return;
        }

        int value = Math.Clamp(NumericSliderValue(numberBox.Value, numberBox), slider.Minimum, slider.Maximum);
        if (slider.Value != value)
        {
            slider.Value = value;
        }
    }

    /// <summary>Writes a slider step back to its number box, which applies the edit.</summary>
    private static void OverlaySyncSliderToNumberBox(ModernSlider slider, ModernNumberBox numberBox)
    {
        decimal increment = numberBox.Increment > 0 ? numberBox.Increment : 1;
        decimal value = Math.Clamp(numberBox.Minimum + slider.Value * increment, numberBox.Minimum, numberBox.Maximum);
        if (numberBox.Value != value)
        {
            numberBox.Value = value;
        }
    }

    /// <summary>The size presets follow the size field: enabled with it, the matching one marked.</summary>
    private void UpdateInspectorSizePresetState()
    {
        foreach (Button button in _inspectorSizePresetButtons)
        {
            button.Enabled = _inspectorThickness.Enabled;
        }

        RefreshInspectorSizePresetSelection();
    }

    private void ApplyInspectorCanvasInset()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected)
        {
            return;
        }

        var inset = decimal.ToDouble(_inspectorCanvasInset.Value);
        ApplyInspectorCanvas(style => style with { InsetPixels = inset });
    }

    /// <summary>Shows or hides the upscaler comparison cards; showing them starts their renders.</summary>
    private void ToggleEnhancementComparison()
    {
        _enhancementCompareRequested = !_enhancementCompareRequested;
        _enhancementCompareButton.Text = _enhancementCompareRequested ? "Hide comparison" : "Compare methods…";
        _enhancementCompareButton.AccessibleName = _enhancementCompareRequested
            ? "Hide enhancement comparison"
            : "Compare enhancement methods";
        RefreshEnhancementSectionVisibility();
        if (_enhancementCompareRequested)
        {
            ScheduleUpscalerPreviewRefresh();
        }
    }

    /// <summary>The hint, the compare button and the card list take the details column's width.</summary>
    private void LayoutEnhancementDetails()
    {
        if (_enhancementDetailsHost is not { } host)
        {
            return;
        }

        foreach (Control child in host.Controls)
        {
            int width = Math.Max(1, host.ClientSize.Width - child.Margin.Horizontal);
            if (child.Width != width)
            {
                child.Width = width;
            }
        }
    }

    /// <summary>Each upscaler card spans the comparison list's width.</summary>
    private void LayoutUpscalerPreviewCards()
    {
        if (_enhancementPreviewHost is not { } host)
        {
            return;
        }

        foreach (var card in _upscalerPreviewCards.Values)
        {
            int width = Math.Max(1, host.ClientSize.Width - card.Margin.Horizontal);
            if (card.Width != width)
            {
                card.Width = width;
            }
        }
    }

    /// <summary>Records one undo step for a change made since <paramref name="before"/> and renders it.</summary>
    private void FinishChange(EditorSnapshot before, string change)
    {
        if (SnapshotsEqual(before, Snapshot()))
        {
            return;
        }

        RecordUndo(before);
        QueuePreviewRender();
        AnnounceToScreenReader(change);
    }

    /// <summary>A text layer's row detail: its first line, shortened to fit the row.</summary>
    private static string DescribeTextLayer(string? text)
    {
        const int maximumLength = 40;
        string firstLine = (text ?? string.Empty).Split('\n', 2)[0].Trim();
        if (firstLine.Length == 0)
        {
            return "Empty text";
        }

        return firstLine.Length <= maximumLength ? firstLine : firstLine[..(maximumLength - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Shows the selected text block's content, weight, italic, alignment, presentation and
    /// background in the text fields, and its effect in the effect gallery; without a text block
    /// the fields are disabled.
    /// </summary>
    private void SyncInspectorText(TextAnnotation? text)
    {
        bool hasText = text is not null;
        _inspectorTextContent.Enabled = hasText;
        _inspectorTextFont.Enabled = hasText;
        _inspectorTextWeight.Enabled = hasText;
        _inspectorTextItalic.Enabled = hasText;
        _inspectorTextAlignment.Enabled = hasText;
        _inspectorTextPresentation.Enabled = hasText;
        _inspectorTextBackgroundEnabled.Enabled = hasText;
        _inspectorTextBackgroundColor.Enabled = text?.BackgroundBgra is not null;
        if (text is not null)
        {
            if (_inspectorTextContent.Text != text.Text)
            {
                _inspectorTextContent.Text = text.Text;
            }

            _inspectorTextFont.Text = $"{QuickTextFamily(text)} · {text.FontSizePixels:0.#} px";
            _inspectorTextWeight.SelectedIndex = TextFontWeightToIndex(text.FontWeight);
            _inspectorTextItalic.Checked = text.FontStyle == TextFontStyle.Italic;
            _inspectorTextAlignment.SelectedIndex = Math.Clamp((int)text.Alignment, 0, _inspectorTextAlignment.Items.Count - 1);
            _inspectorTextPresentation.SelectedIndex = Math.Clamp((int)text.PresentationStyle, 0, _inspectorTextPresentation.Items.Count - 1);
            _inspectorTextBackgroundEnabled.Checked = text.BackgroundBgra is not null;
        }

        SyncInspectorTextEffect(text);
    }
}
