/*
 * Starts editor windows on background STA threads, so each editor has its own message loop and
 * never blocks the caller. Every editor form is opened through Open, which builds the form on the
 * new thread from a factory, enables autosave (passing the recovery entry when reopening) and runs
 * the loop until the form closes. The closed callback runs in a finally however that ends. OCR
 * providers are swapped as one whole dictionary through volatile reads and writes, so a reader on
 * any thread sees either the old map or the new one.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Opens the annotation editor, each on its own STA thread with its own message loop, over a
/// capture, a loaded project or image, the clipboard's image, or a recovered session. It also
/// holds the OCR providers the start configured, which the editor and the capture card use for
/// redaction and text reading.
/// </summary>
internal static class AnnotationEditorHost
{
    /// <summary>
    /// The map starts empty, so GetOcrProvider returns null for every backend until
    /// ConfigureOcrProviders runs.
    /// </summary>
    private static IReadOnlyDictionary<OcrProviderBackend, IUserOcrProvider> _ocrProviders =
        new Dictionary<OcrProviderBackend, IUserOcrProvider>();

    /// <summary>
    /// The dictionary is stored as given and replaces the whole reference; the Volatile.Write pairs
    /// with the Volatile.Read in GetOcrProvider, so an editor thread that reads after the write
    /// sees the new map.
    /// </summary>
    public static void ConfigureOcrProviders(IReadOnlyDictionary<OcrProviderBackend, IUserOcrProvider> providers) =>
        Volatile.Write(ref _ocrProviders, providers);

    /// <summary>The provider the start registered for the backend; null when there is none.</summary>
    public static IUserOcrProvider? GetOcrProvider(OcrProviderBackend backend) =>
        Volatile.Read(ref _ocrProviders).TryGetValue(backend, out var provider) ? provider : null;

    public static void Show(
        CaptureResult result,
        AppSettings settings,
        ExportScale? initialOutputScale = null,
        RasterUpscaleBackend? initialUpscaleBackend = null,
        bool inspectAtActualSize = false,
        Action? closed = null)
    {
        // A capture without a frame opens no editor: the error shows synchronously on the calling
        // thread, and closed still runs so the caller's cleanup is not skipped.
        if (result.Frame is null)
        {
            ShowFailure(settings, new InvalidOperationException("The capture has no picture to annotate."));
            closed?.Invoke();
            return;
        }

        Show(EditableProjectDocument.Create(result.Frame), settings, initialOutputScale, initialUpscaleBackend, inspectAtActualSize, closed);
    }

    public static void Show(
        EditableProjectDocument document,
        AppSettings settings,
        ExportScale? initialOutputScale = null,
        RasterUpscaleBackend? initialUpscaleBackend = null,
        bool inspectAtActualSize = false,
        Action? closed = null) =>
        Open(() => new AnnotationEditorForm(document, settings, initialOutputScale, initialUpscaleBackend, inspectAtActualSize), null, settings, closed);

    /// <summary>Reopens a session the editor's autosave kept when the app ended without closing it.</summary>
    public static void ShowRecovered(EditableProjectDocument document, AppSettings settings, EditorRecoveryEntry entry) =>
        Open(() => new AnnotationEditorForm(document, settings), entry, settings, null);

    /// <summary>The clipboard's image as a new project; a notice when the clipboard holds none.</summary>
    public static void ShowClipboard(AppSettings settings)
    {
        // The clipboard is read on its own STA thread, because WinForms clipboard access needs a
        // single-threaded apartment.
        var thread = new Thread(() =>
        {
            byte[]? encoded = null;
            // Clipboard calls throw ExternalException when the clipboard cannot be opened; that
            // case falls through and is treated like an empty clipboard.
            try
            {
                if (Clipboard.ContainsImage())
                {
                    using var image = Clipboard.GetImage();
                    if (image is not null)
                    {
                        // The image is encoded to PNG bytes and disposed here, so the editor loads
                        // from the bytes rather than from the clipboard's Image.
                        using var stream = new MemoryStream();
                        image.Save(stream, ImageFormat.Png);
                        encoded = stream.ToArray();
                    }
                }
            }
            catch (ExternalException)
            {
            }

            if (encoded is null)
            {
                AppDialog.Show(null, EditorThemePalette.Resolve(settings.EditorTheme), "Nothing to import",
                    "The clipboard holds no image. Copy a picture first, then import it again.");
                return;
            }

            try
            {
                // Show starts a further editor thread, so this import thread ends once loading
                // returns. Only the three listed decoding failures are shown here.
                Show(Imaging.ImportedImageLoader.Load(encoded, "Clipboard image"), settings);
            }
            catch (Exception exception) when (exception is InvalidDataException or ArgumentException or NotSupportedException)
            {
                ShowFailure(settings, exception);
            }
        })
        { IsBackground = true, Name = "GaldaVio clipboard import" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    private static void Open(Func<AnnotationEditorForm> create, EditorRecoveryEntry? recovered, AppSettings settings, Action? closed)
    {
        var thread = new Thread(() =>
        {
            try
            {
                // Called on the editor thread before the form is constructed.
                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                GaldaVioThemeCatalog.RefreshFontsIfIdle();
                // The form is created on this thread, so its window belongs to this thread's loop.
                // The using disposes it after Application.Run returns or throws.
                using var editor = create();
                // Autosave starts before the loop; recovered is null for a new session.
                editor.EnableAutosave(recovered);
                Application.Run(editor);
            }
            catch (Exception exception)
            {
                // Construction and loop failures are recorded, then shown; the finally still
                // reports the close.
                UiWorkJournal.Report("annotation-editor", exception);
                ShowFailure(settings, exception);
            }
            finally
            {
                // closed runs on the editor thread, not on the thread that called Show.
                closed?.Invoke();
            }
        })
        { IsBackground = true, Name = "GaldaVio annotation editor" };
        // The apartment must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Error dialogs have no owner window and take their colours from the settings' editor theme.
    /// </summary>
    private static void ShowFailure(AppSettings settings, Exception exception) =>
        AppDialog.Show(null, EditorThemePalette.Resolve(settings.EditorTheme), "The editor could not open",
            exception.Message, MessageBoxButtons.OK, AppDialogKind.Error);
}
