/*
 * Edits the intro scene's background, its text color, and the video's scene lighting from the
 * recording editor's inspector, writing each change through SetStudioIntro or SetVideoLighting.
 * Intro background choices come from a source list, a swatch grid or a file picker; picked files
 * are decoded and re-encoded off the UI thread by EncodeIntroBackgroundImage before being stored
 * as PNG or JPEG bytes. Lighting controls are built once by AddLightingRows, which pairs a number
 * box with a slider for each VideoLightRow. Every state-to-control sync runs with
 * _updatingStudioEditors raised, so the change handlers return early instead of writing the state
 * back into itself.
 */
using System.Drawing;
using System.Drawing.Imaging;
using GaldaVio.Windows;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Maps the background source list to an intro scene edit and a status message; the first list
    /// entry is offset to -1, so index 0 picks the style's own background and index 5 picks an
    /// image.
    /// </summary>
    private void OnStudioIntroBackgroundSourceChanged()
    {
        // Returns early during programmatic editor updates and when no intro exists, so that
        // refreshing the list never rewrites the scene.
        if (_updatingStudioEditors || _introBackgroundSource is null || _state.Intro is not { } intro)
        {
            return;
        }

        switch (_introBackgroundSource.SelectedIndex - 1)
        {
            case -1:
                SetStudioIntro(scene => scene with { BackgroundSource = "style", Background = null },
                    $"Intro background • {intro.ResolveStyle().Name}'s own.");
                break;
            case 0:
                SetStudioIntro(scene => scene with { BackgroundSource = "video", Background = null },
                    "Intro background • same as the video.");
                break;
            case 1:
                SetStudioIntro(scene => scene with { BackgroundSource = null, Background = null },
                    $"Intro background • solid {FormatStudioColorValue(intro.BackgroundColorBgra)}.");
                break;
            case 2:
                SetStudioIntro(scene => scene with
                    {
                        BackgroundSource = "custom",
                        Background = RecordingBackground.Transparent
                    },
                    "Intro background • transparent. Export WebM (alpha) to keep it see-through.");
                break;
            case 3:
                // Keeps the intro's current gradient when it already renders one, and otherwise
                // starts from the default preset, so re-selecting "gradient" does not reset a
                // chosen gradient.
                RecordingBackground gradient = intro.ResolveRenderBackground();
                string gradientId = gradient?.Kind == RecordingBackgroundKind.Gradient
                    ? gradient.GradientId!
                    : BackgroundGradientPresets.Default.Id;
                SetStudioIntro(scene => scene with
                    {
                        BackgroundSource = "custom",
                        Background = new RecordingBackground(
                            RecordingBackgroundKind.Gradient,
                            0xFF1B1D24u,
                            gradientId,
                            CanvasBackgroundImageScaleMode.Fit,
                            CanvasBackgroundImageAlignment.Middle)
                    },
                    "Intro background • gradient.");
                break;
            case 4:
                // Prefer the first bundled built-in image; without one, fall back to the image picker.
                if (intro.ResolveRenderBackground()?.Kind != RecordingBackgroundKind.Image)
                {
                    var firstImage = GaldaVio.Core.BuiltInBackgrounds.All.FirstOrDefault();
                    var imageBytes = firstImage is not null ? GaldaVio.Core.BuiltInBackgrounds.TryGetImageBytes(firstImage.Id) : null;
                    if (firstImage is not null && imageBytes is not null)
                    {
                        SetStudioIntroImage(new RecordingBackground(
                                RecordingBackgroundKind.Image,
                                0xFF1B1D24u,
                                "aurora",
                                CanvasBackgroundImageScaleMode.Fit,
                                CanvasBackgroundImageAlignment.Middle)
                            {
                                BuiltInId = firstImage.Id,
                                ImagePng = imageBytes
                            }, firstImage.Name);
                    }
                    else
                    {
                        // The source control is refreshed from the document first, so it shows the
                        // stored source if the picker is cancelled or fails.
                        RefreshStudioIntroInspector();
                        ChooseStudioIntroBackgroundImageAsync();
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Swatch ids carry a kind prefix: "gradient:&lt;id&gt;" sets a custom gradient,
    /// "image:&lt;id&gt;" loads a built-in picture, and any other id is ignored.
    /// </summary>
    private void OnStudioIntroBackgroundSwatchChosen()
    {
        if (_updatingStudioEditors || _introBackgroundSwatches?.SelectedId is not { } id || _state.Intro is null)
        {
            return;
        }

        if (id.StartsWith("gradient:", StringComparison.Ordinal))
        {
            // For example, "gradient:sunset" yields the gradient id "sunset".
            string gradientId = id["gradient:".Length..];
            SetStudioIntro(scene => scene with
                {
                    BackgroundSource = "custom",
                    Background = new RecordingBackground(
                        RecordingBackgroundKind.Gradient,
                        0xFF1B1D24u,
                        gradientId,
                        CanvasBackgroundImageScaleMode.Fit,
                        CanvasBackgroundImageAlignment.Middle)
                },
                $"Intro background • {BackgroundGradientPresets.Find(gradientId).Label} gradient.");
            return;
        }

        if (id.StartsWith("image:", StringComparison.Ordinal))
        {
            string builtInId = id["image:".Length..];
            // A listed built-in whose bytes cannot be loaded only reports the problem and resyncs
            // the inspector; the scene is left untouched.
            if (GaldaVio.Core.BuiltInBackgrounds.TryGetImageBytes(builtInId) is not { } imageBytes)
            {
                _status.Text = "That built-in background is not available in this build.";
                RefreshStudioIntroInspector();
                return;
            }

            SetStudioIntroImage(new RecordingBackground(
                    RecordingBackgroundKind.Image,
                    0xFF1B1D24u,
                    "aurora",
                    CanvasBackgroundImageScaleMode.Fit,
                    CanvasBackgroundImageAlignment.Middle)
                {
                    BuiltInId = builtInId,
                    ImagePng = imageBytes
                }, GaldaVio.Core.BuiltInBackgrounds.Find(builtInId)?.Name ?? "Built-in");
        }
    }

    /// <summary>
    /// Common tail for every image background: marks the source as custom and names the picture in
    /// the status line.
    /// </summary>
    private void SetStudioIntroImage(RecordingBackground background, string name) =>
        SetStudioIntro(scene => scene with
            {
                BackgroundSource = "custom",
                Background = background
            },
            $"Intro background • {name}.");

    /// <summary>
    /// Lets the user pick a file, encodes it on a worker thread, and stores the result as the intro
    /// image; failures only change the status text and the inspector, never the scene.
    /// </summary>
    private async Task ChooseStudioIntroBackgroundImageAsync()
    {
        if (_introBackgroundImagePicking || !_recordingEditingEnabled || _state.Intro is null)
        {
            return;
        }

        using var dialog = new OpenFileDialog
        {
            Title = "Choose intro background image",
            Filter = "Images (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            // Empty or cancelled picker: restore the source control to the stored document value and
            // keep the prior document, so an accidental "Custom image" choice is never committed.
            RefreshStudioIntroInspector();
            return;
        }

        // Raised only after the dialog returns OK and cleared in the finally block, so a second
        // pick is refused while a decode is still running.
        _introBackgroundImagePicking = true;
        _status.Text = "Preparing the intro background image…";
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the status label and
            // SetStudioIntroImage need.
            string path = dialog.FileName;
            (byte[]? png, string? error) encoded = await Task.Run(() =>
                (EncodeIntroBackgroundImage(path, out string? encodeError), encodeError), _editorLifetime.Token).ConfigureAwait(true);
            // The window may have closed while the image was decoding, so nothing is written to it
            // in that case.
            if (_closing || IsDisposed)
            {
                return;
            }

            if (encoded.png is null)
            {
                _status.Text = encoded.error ?? "That image could not be used as an intro background.";
                RefreshStudioIntroInspector();
                return;
            }

            SetStudioIntroImage(new RecordingBackground(
                    RecordingBackgroundKind.Image,
                    0xFF1B1D24u,
                    "aurora",
                    CanvasBackgroundImageScaleMode.Fit,
                    CanvasBackgroundImageAlignment.Middle)
                {
                    ImagePng = encoded.png
                }, Path.GetFileName(path));
        }
        catch (OperationCanceledException)
        {
            // Editor disposed while decoding; nothing to restore in a closing window.
        }
        catch (Exception exception)
        {
            // Exceptions that EncodeIntroBackgroundImage does not filter (anything other than I/O,
            // access or argument errors) reach here through Task.Run and are journaled before the
            // message is shown.
            UiWorkJournal.Report("recording-intro-background-image", exception);
            if (!_closing && !IsDisposed)
            {
                _status.Text = "The intro background image could not be loaded: " + exception.Message;
            }
        }
        finally
        {
            // Cleared on every path, including cancellation, so the picker becomes usable again.
            _introBackgroundImagePicking = false;
        }
    }

    // Decodes a user-picked picture, downscales anything past the intro's 1920px backing canvas, and
    // returns PNG or JPEG bytes a custom RecordingBackground can hold. Returns null with a user-facing
    // reason when the file is unreadable, oversized, or cannot fit the size ceiling.
    private static byte[]? EncodeIntroBackgroundImage(string path, out string? error)
    {
        error = null;
        try
        {
            // Decode returns null for unreadable formats, and a zero-sized result is treated the
            // same way.
            using var bitmap = SkiaSharp.SKBitmap.Decode(path);
            if (bitmap is null || bitmap.Width <= 0 || bitmap.Height <= 0)
            {
                error = "That file is not a supported image.";
                return null;
            }

            // Transparency needs both a non-opaque alpha type and at least one pixel below 255, so
            // an alpha-capable file that is fully opaque still goes to JPEG.
            bool hasTransparency = bitmap.AlphaType != SkiaSharp.SKAlphaType.Opaque &&
                bitmap.Pixels.Any(pixel => pixel.Alpha != 255);
            // Tiers are tried in order, each smaller and lower in quality; the first encoding
            // within IntroImportMaximumBytes is returned. Transparent images stay PNG at every
            // tier, so for them only the size reduction shrinks the bytes.
            foreach ((int longSide, int quality) in new[]
                     {
                         (IntroImportLongSide, 88),
                         (1600, 84),
                         (1280, 80)
                     })
            {
                // Worked case at the 1600 tier: a 4000x3000 picture gives fit = 1600/4000 = 0.4,
                // so it is resized to 1600x1200; a picture already within the long side gets fit
                // 1.0.
                double fit = Math.Min(1.0, longSide / (double)Math.Max(bitmap.Width, bitmap.Height));
                // Max(1, …) keeps extreme aspect ratios valid: 10000x3 at 1280 rounds the height
                // from 0.384 to 0, which becomes 1.
                int width = Math.Max(1, (int)Math.Round(bitmap.Width * fit));
                int height = Math.Max(1, (int)Math.Round(bitmap.Height * fit));
                // No resize happens when fit is 1.0; the original bitmap is then encoded directly.
                using var scaled = fit < 1.0
                    ? bitmap.Resize(
                        new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Bgra8888,
                            hasTransparency ? SkiaSharp.SKAlphaType.Premul : SkiaSharp.SKAlphaType.Opaque),
                        new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell))
                    : null;
                using var image = SkiaSharp.SKImage.FromBitmap(scaled ?? bitmap);
                using SkiaSharp.SKData data = hasTransparency
                    ? image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100)
                    : image.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, quality);
                if (data is not null && data.Size <= IntroImportMaximumBytes)
                {
                    // A picture that fits the intro's 1920px ceiling is used at its own scale: downscaling
                    // only above that ceiling, and opaque pictures go to JPEG so export stays smaller.
                    return data.ToArray();
                }
            }

            error = "That image is too large for an intro background even after downscaling. Choose a smaller picture.";
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only these three exception kinds become a user-facing reason; any other exception
            // propagates to the caller.
            error = "That image could not be read: " + exception.Message;
            return null;
        }
    }

    /// <summary>
    /// Opens the color picker on the intro's text color and stores the chosen color as fully
    /// opaque.
    /// </summary>
    private void ChooseStudioIntroTextColor()
    {
        if (_state.Intro is not { } intro)
        {
            return;
        }

        // A stored color whose top byte is zero opens the picker on a fixed fallback color
        // instead.
        using var picker = new EditorColorPickerDialog(
            DrawingColorFromBgra(intro.TextColorBgra >> 24 == 0 ? 0xFFF7F8FC : intro.TextColorBgra), _theme, "Choose intro text color");
        if (picker.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        uint color = BgraFromDrawingColor(picker.SelectedColor, 255);
        SetStudioIntro(scene => scene with { TextColorBgra = color },
            $"Intro text color • {FormatStudioColorValue(color)}.");
    }
    /// <summary>
    /// Builds the Light section in layout order: preset grid, customize toggle, one row per
    /// lighting value, then the shadow tint chips. It ends by applying the initial visibility.
    /// </summary>
    private void AddLightingRows(Panel card, InspectorRowLayout rows)
    {
        ModernTextLabel captionLabel = AddInspectorCaption(card, "Light");
        _videoLightPresets = LightingPresetSwatchGrid.Create(GaldaVio.Core.SceneLightPresets.All, "Video light");
        _videoLightPresets.Width = StudioExportCardMinWidthDip;
        _videoLightPresets.SetThemeRole(RecordingThemeRole.Card);
        _videoLightPresets.ApplyTheme(_theme, _theme.Card);
        _videoLightPresets.SelectedIndexChanged += (_, _) => OnVideoLightPresetChanged();
        // The preset grid can change height when it re-flows, so the row layout is re-applied at
        // the card's width.
        _videoLightPresets.SizeChanged += (_, _) => _canvasRowLayout?.Apply(card.Width);
        card.Controls.Add(_videoLightPresets);
        rows.AddRow(captionLabel, _videoLightPresets, 0, null, 16, FilterCaptionHeightDip);

        _videoLightCustomize = NewTilt3DToggle("Customize light", "Customize the video light");
        _videoLightCustomize.CheckedChanged += (_, _) => SyncVideoLightRowsVisible();
        card.Controls.Add(_videoLightCustomize);
        rows.AddRow(null, _videoLightCustomize, 0, null, 8, StudioPopoverBeakWidthDip);

        // Each row edits one SceneLighting value. Most are shown as percentages: a Distance of
        // 0.35 reads as 35, and entering 40 writes back 0.4. Direction is shown in degrees
        // unscaled.
        _videoLightRows =
        [
            new VideoLightRow("Light direction (°)", 0m, 359m, 1m, 0,
                static light => light.DirectionDegrees,
                static (light, value) => light with { DirectionDegrees = value }),
            new VideoLightRow("Light distance %", 0m, IntroLengthSliderMaximum, 1m, 0,
                static light => light.Distance * 100,
                static (light, value) => light with { Distance = value / 100 }),
            new VideoLightRow("Light height %", 15m, 400m, 1m, 0,
                static light => light.Height * 100,
                static (light, value) => light with { Height = value / 100 }),
            new VideoLightRow("Light size %", 0m, 100m, 1m, 0,
                static light => light.Size * 100,
                static (light, value) => light with { Size = value / 100 }),
            new VideoLightRow("Float height %", 0m, 25m, 0.5m, 1,
                static light => light.Lift * 100,
                static (light, value) => light with { Lift = value / 100 }),
            new VideoLightRow("Shadow strength %", 0m, 100m, 1m, 0,
                static light => light.Strength * 100,
                static (light, value) => light with { Strength = value / 100 }),
            new VideoLightRow("Contact shadow %", 0m, 100m, 1m, 0,
                static light => light.Contact * 100,
                static (light, value) => light with { Contact = value / 100 }),
            new VideoLightRow("Surface shading %", 0m, 100m, 1m, 0,
                static light => light.Shading * 100,
                static (light, value) => light with { Shading = value / 100 }),
            new VideoLightRow("Gloss %", 0m, 100m, 1m, 0,
                static light => light.Gloss * 100,
                static (light, value) => light with { Gloss = value / 100 })
        ];
        // Rows are added in list order, which is the order they appear in the card.
        foreach (VideoLightRow row in _videoLightRows)
        {
            AddVideoLightRow(card, rows, row);
        }

        captionLabel = AddInspectorCaption(card, "Shadow color");
        _videoLightTint = new ModernChipRow { Width = StudioExportCardMinWidthDip, AccessibleName = "Video shadow color" };
        _videoLightTint.SetThemeRole(RecordingThemeRole.Card);
        _videoLightTint.SetItems(["Neutral", "Backdrop"]);
        _videoLightTint.ApplyTheme(_theme, _theme.Card);
        _videoLightTint.SelectedIndexChanged += (_, _) => OnVideoLightTintChanged();
        card.Controls.Add(_videoLightTint);
        rows.AddRow(captionLabel, _videoLightTint, 0, null, 8, FilterCaptionHeightDip);

        // Applies the toggle's initial state, so the detail rows start hidden until lighting is on
        // and customizing is checked.
        SyncVideoLightRowsVisible();
    }

    /// <summary>
    /// Builds one number box and slider pair. The slider only moves the number box, and the number
    /// box alone writes into the lighting state.
    /// </summary>
    private void AddVideoLightRow(Panel card, InspectorRowLayout rows, VideoLightRow row)
    {
        ModernTextLabel captionLabel = AddInspectorCaption(card, row.Label);
        var controls = new Panel { Width = StudioExportCardMinWidthDip, Height = 32, BackColor = _theme.Card };
        controls.SetThemeRole(RecordingThemeRole.Card);
        var number = CreateNumberBox(_theme, 186, 0, 74);
        number.Dock = DockStyle.Right;
        number.Minimum = row.Minimum;
        number.Maximum = row.Maximum;
        number.Increment = row.Increment;
        number.DecimalPlaces = row.Decimals;
        // The box starts at the Off lighting's value, clamped to the row range;
        // SynchronizeVideoLightEditors later loads the real state.
        number.Value = Math.Clamp((decimal)row.Read(GaldaVio.Core.SceneLighting.Off), row.Minimum, row.Maximum);
        number.AccessibleName = row.Label;
        var slider = new ModernSlider
        {
            Dock = DockStyle.Fill,
            Minimum = 0,
            Maximum = Math.Max(1, (int)Math.Round((row.Maximum - row.Minimum) / row.Increment)),
            BackColor = _theme.Card,
            TrackColor = _theme.BorderControl,
            FillColor = _theme.AccentIndicator,
            ThumbColor = _theme.Text,
            FocusRingColor = _theme.FocusRing,
            AccessibleName = row.Label + " slider"
        };
        // Focus bounds one undo gesture, so typing several digits forms a single history step.
        number.Enter += (_, _) => BeginRecordingEditHistoryGesture();
        number.Leave += (_, _) => CommitRecordingEditHistoryGesture();
        // Any manual value switches the preset to Custom, which SynchronizeVideoLightEditors shows
        // as no selected preset.
        number.ValueChanged += (_, _) =>
        {
            if (_updatingStudioEditors)
            {
                return;
            }

            // Editing an individual control turns the active recipe into a custom setup without
            // rejecting the value the user entered.
            SetVideoLighting(lighting => row.Write(lighting, (double)number.Value) with
            {
                Preset = GaldaVio.Core.SceneLightPreset.Custom
            });
        };
        // Releasing the slider's mouse capture ends the drag's undo gesture.
        slider.MouseCaptureChanged += (_, _) =>
        {
            if (!slider.Capture)
            {
                CommitRecordingEditHistoryGesture();
            }
        };
        // Slider steps map linearly onto the row range: for Float height (0 to 25, step 0.5) the
        // slider spans 0 to 50, and position 7 sets 3.5.
        slider.ValueChanged += (_, _) =>
        {
            if (_updatingStudioEditors)
            {
                return;
            }

            if (slider.Capture)
            {
                BeginRecordingEditHistoryGesture();
            }

            number.Value = Math.Clamp(row.Minimum + slider.Value * row.Increment, row.Minimum, row.Maximum);
        };
        controls.Controls.Add(slider);
        controls.Controls.Add(number);
        card.Controls.Add(controls);
        rows.AddRow(captionLabel, controls, 0, null, 8, FilterCaptionHeightDip);
        row.Number = number;
        row.Slider = slider;
        row.Host = controls;
    }

    /// <summary>
    /// Shows the customize toggle only while lighting is enabled, and the value rows and tint only
    /// when the toggle is also checked.
    /// </summary>
    private void SyncVideoLightRowsVisible()
    {
        if (_canvasRowLayout is null || _videoLightCustomize is null || _videoLightTint is null)
        {
            return;
        }

        bool lightingEnabled = _state.Lighting.Enabled;
        _canvasRowLayout.SetHidden(_videoLightCustomize, !lightingEnabled);
        // With lighting off, a checked toggle still hides every detail row.
        bool customized = lightingEnabled && _videoLightCustomize.Checked;
        if (_videoLightRows is not null)
        {
            foreach (VideoLightRow row in _videoLightRows)
            {
                if (row.Host is Panel host)
                {
                    _canvasRowLayout.SetHidden(host, !customized);
                }
            }
        }
        _canvasRowLayout.SetHidden(_videoLightTint, !customized);
        // A hidden row frees its space only after a layout pass, so apply the layout directly.
        if (_videoLightPresets?.Parent is Panel studioCard)
        {
            _canvasRowLayout.Apply(studioCard.Width);
        }
    }

    // Mirrors state into the Light widgets without firing SetVideoLighting (which would re-enter this to
    // repopulate itself).
    private void SynchronizeVideoLightEditors()
    {
        if (_videoLightPresets is null)
        {
            return;
        }

        GaldaVio.Core.SceneLighting lighting = _state.Lighting;
        // The previous flag is restored rather than cleared, so this can run inside another
        // guarded update without lowering that caller's guard.
        bool previous = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try
        {
            // Custom shows no selected preset. A preset missing from the list gives FindIndex -1,
            // which Max turns into the first preset.
            _videoLightPresets.SelectedIndex = lighting.Preset == GaldaVio.Core.SceneLightPreset.Custom
                ? -1
                : Math.Max(0, GaldaVio.Core.SceneLightPresets.All.ToList()
                    .FindIndex(preset => preset.Id == lighting.Preset));
            if (_videoLightRows is not null)
            {
                foreach (VideoLightRow row in _videoLightRows)
                {
                    if (row.Number is not null)
                    {
                        row.Number.Value = Math.Clamp(
                            (decimal)Math.Round(row.Read(lighting), row.Decimals),
                            row.Minimum,
                            row.Maximum);
                    }
                    if (row.Slider is not null && row.Number is not null)
                    {
                        // The slider follows the rounded box value: a Lift of 0.0337 reads as
                        // 3.37, rounds to 3.4 at one decimal, and (3.4 − 0) / 0.5 = 6.8 places the
                        // slider at step 7.
                        row.Slider.Value = Math.Clamp(
                            (int)Math.Round((row.Number.Value - row.Minimum) / row.Increment),
                            row.Slider.Minimum,
                            row.Slider.Maximum);
                    }
                }
            }

            if (_videoLightTint is not null)
            {
                // Any tint other than Neutral selects the second chip.
                _videoLightTint.SelectedIndex = lighting.Tint != GaldaVio.Core.SceneShadowTint.Neutral ? 1 : 0;
            }
        }
        finally
        {
            _updatingStudioEditors = previous;
        }

        // Run after the guard is lowered, because the Enabled flag of the new lighting decides
        // which rows are shown.
        SyncVideoLightRowsVisible();
    }

    /// <summary>
    /// Disabling a row's host panel disables its number box and slider together.
    /// </summary>
    private void SetVideoLightEditorsEnabled(bool enabled)
    {
        if (_videoLightPresets is not null)
        {
            _videoLightPresets.Enabled = enabled;
        }
        if (_videoLightCustomize is not null)
        {
            _videoLightCustomize.Enabled = enabled;
        }
        if (_videoLightTint is not null)
        {
            _videoLightTint.Enabled = enabled;
        }
        if (_videoLightRows is not null)
        {
            foreach (VideoLightRow row in _videoLightRows)
            {
                if (row.Host is Panel host)
                {
                    host.Enabled = enabled;
                }
            }
        }
    }

    /// <summary>
    /// Applies the selected preset recipe to the current lighting; a -1 selection (Custom) is
    /// ignored.
    /// </summary>
    private void OnVideoLightPresetChanged()
    {
        if (_updatingStudioEditors || _videoLightPresets is null || _videoLightPresets.SelectedIndex < 0)
        {
            return;
        }

        GaldaVio.Core.SceneLightPreset id = GaldaVio.Core.SceneLightPresets.All[_videoLightPresets.SelectedIndex].Id;
        // An undoable event of its own: settle the open gesture first, then let SetVideoLighting record
        // the one new mutation the recipe apply makes.
        CommitRecordingEditHistoryGesture();
        SetVideoLighting(lighting => GaldaVio.Core.SceneLightPresets.Create(id, lighting));
        // Any preset other than Off on a flat canvas with zero padding also sets 48 px of canvas
        // padding, then resyncs the canvas editors and the preview.
        if (id != GaldaVio.Core.SceneLightPreset.Off)
        {
            RecordingCanvasEditSettings canvas = _state.Canvas;
            if (canvas.PaddingPixels == 0 && !_state.Uses3DStage)
            {
                canvas = _state.Canvas;
                canvas = canvas with { PaddingPixels = 48 };
                _state = _state.WithCanvas(canvas);
                // Guards the canvas editor resync so its controls do not re-enter their own change
                // handlers.
                _updatingStudioEditors = true;
                try
                {
                    SynchronizeStudioCanvasEditorsFromState();
                }
                finally
                {
                    _updatingStudioEditors = false;
                }
                QueueStudioPreview();
            }
        }
    }

    /// <summary>
    /// Maps the chip index through VideoLightTints and applies it as a separate undo step.
    /// </summary>
    private void OnVideoLightTintChanged()
    {
        if (_updatingStudioEditors || _videoLightTint is null || _videoLightTint.SelectedIndex < 0)
        {
            return;
        }

        GaldaVio.Core.SceneShadowTint tint = VideoLightTints[_videoLightTint.SelectedIndex];
        CommitRecordingEditHistoryGesture();
        SetVideoLighting(lighting => lighting with { Tint = tint });
    }

    /// <summary>
    /// Single write path for lighting: it skips guarded updates, history restores and read-only
    /// editing, and records history only for changes that are real.
    /// </summary>
    private void SetVideoLighting(Func<GaldaVio.Core.SceneLighting, GaldaVio.Core.SceneLighting> update)
    {
        if (_updatingStudioEditors || _restoringRecordingHistory || !_recordingEditingEnabled)
        {
            return;
        }

        // Comparison happens after Normalize, so an edit that normalizes back to the current
        // lighting records no history entry and triggers no refresh.
        GaldaVio.Core.SceneLighting normalized = update(_state.Lighting).Normalize();
        if (normalized == _state.Lighting)
        {
            return;
        }

        // The mutation is recorded before _state changes, then the editors, the tilt rows and the
        // preview are refreshed from the new state.
        RecordRecordingEditMutation();
        _state = _state.WithLighting(normalized);
        SynchronizeVideoLightEditors();
        SyncTilt3DLightRows();
        QueueStudioPreview();
    }
}
