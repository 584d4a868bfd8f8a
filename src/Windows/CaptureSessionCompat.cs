using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Diagnostics;
using Windows.Foundation.Metadata;
using Windows.Graphics.Capture;
using Windows.Security.Authorization.AppCapabilityAccess;

namespace GaldaVio.Windows;

/// <summary>
/// Optional toggles added to <c>GraphicsCaptureSession</c> on builds newer than the 10.0.17763
/// baseline the project compiles against. Setting either one unconditionally fails on a machine
/// whose Windows build predates the API, so both are probed once and only ever touched where the
/// running OS actually provides them.
/// </summary>
internal static class CaptureSessionCompat {
    // IsBorderRequired landed in 10.0.18362: without it the yellow capture outline cannot be
    // suppressed per session, and the only other "no border" knob is the app-level
    // borderless capture access request (RequestBorderlessAccess).
    private static readonly bool BorderPropertyPresent = ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired");
    /// <summary>
    /// Probed once per process; the running OS cannot change, so reusing the cached result is
    /// sound.
    /// </summary>
    private static readonly bool CursorPropertyPresent = ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "IsCursorCaptureEnabled");

    /// <summary>
    /// Touches only the properties the running build exposes, so the call succeeds on every build;
    /// the cursor toggle is silently ignored where absent.
    /// </summary>
    public static void Configure(GraphicsCaptureSession session, bool captureCursor) {
        ArgumentNullException.ThrowIfNull(session);
        if (CursorPropertyPresent) session.IsCursorCaptureEnabled = captureCursor;
        if (BorderPropertyPresent) session.IsBorderRequired = false; // hide the yellow capture frame
    }

    /// <summary>
    /// Requests borderless capture access for a packaged app in the background. Where the
    /// GraphicsCaptureAccess type is missing this is a silent no-op and the yellow outline is
    /// instead handled per-session via IsBorderRequired above. Failures of the request are logged
    /// as non-fatal.
    /// </summary>
    public static void RequestBorderlessAccess(DiagnosticsJournal diagnostics) {
        ArgumentNullException.ThrowIfNull(diagnostics);
        if (!PackagedApp.IsPackaged || !ApiInformation.IsTypePresent("Windows.Graphics.Capture.GraphicsCaptureAccess")) return;
        // Fire-and-forget so a slow or prompting access request never blocks startup; the
        // discarded task means failures surface only through the catch below.
        _ = Task.Run(async () => {
            try { _ = await GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless); }
            catch (Exception error) { diagnostics.RecordStartupFailure("borderless-capture-access-nonfatal", error); }
        });
    }
}
