using System.Reflection;
using System.Text.Json;
using GaldaVio.Core;
using GaldaVio.Diagnostics;
using GaldaVio.Windows;

namespace GaldaVio.App;

internal static class TermsGate
{
    // Bumping this constant re-displays the dialog on the next launch for
    // anyone whose stored acceptance carries a different version.
    public const string CurrentVersion = "2026-10-29";

    /// <summary>
    /// Returns true immediately, before any file is read, when the gate is turned off.
    /// </summary>
    public const string TermsUrl = "https://legal.example/terms/";
    public const string PrivacyUrl = "https://legal.example/privacy/";

    public static bool Enabled => true;

    // Shows the dialog when this version has not been accepted yet. Returns
    // true to proceed, false when the user declines. A failed save still
    // returns true; the failure is journaled.
    public static bool EnsureAccepted(AppPaths paths, DiagnosticsJournal diagnostics)
    {
        if (!Enabled) return true;
        var existing = Load(paths);
        // A stored acceptance without the automatic-features acknowledgement shows the dialog
        // again even when the version matches.
        if (existing is not null &&
            existing.Version == CurrentVersion &&
            existing.AutomaticFeaturesAcknowledged)
            return true;

        try
        {
            var settings = new SettingsStore(paths).Load();
            GaldaVioThemeCatalog.Activate(settings.ThemeId, settings.UiFont, settings.UiFontWeightShift, settings.UiFontItalic);
            MotionPolicy.Initialize(settings.Animations);
            // A previous acceptance of any version also counts as the welcome having been shown.
            var welcomeAlreadyShown = existing is not null || settings.WelcomeShown;
            if (!TermsDialog.Run(settings.EditorTheme, welcomeAlreadyShown))
                return false;
        }
        catch (Exception exception)
        {
            // The dialog is supplementary: a rendering failure must never strand
            // the user without CLI, diagnostics, or capture commands.
            diagnostics.RecordStartupFailure("terms-dialog", exception);
            return true;
        }

        // Saved directly rather than through SettingsStore to keep the legal
        // record isolated from general preferences.
        try
        {
            Save(paths, new TermsAcceptance(CurrentVersion, DateTimeOffset.UtcNow, AppVersion(), AutomaticFeaturesAcknowledged: true));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            diagnostics.RecordStartupFailure("terms-save", exception);
        }

        return true;
    }

    private static TermsAcceptance? Load(AppPaths paths)
    {
        try
        {
            return File.Exists(paths.TermsFile)
                ? JsonSerializer.Deserialize<TermsAcceptance>(File.ReadAllText(paths.TermsFile), Options)
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static void Save(AppPaths paths, TermsAcceptance acceptance)
    {
        Directory.CreateDirectory(paths.LocalRoot);
        // Writing to a uniquely named partial file and then moving it over the target means a
        // crash never leaves a half-written record; the finally block removes the partial file if
        // the move did not happen.
        var temporary = paths.TermsFile + ".partial-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(acceptance, Options));
            File.Move(temporary, paths.TermsFile, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Null when the assembly carries no informational version attribute; it is stored as null.
    /// </summary>
    private static string? AppVersion() =>
        typeof(TermsGate).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
}

internal sealed record TermsAcceptance(
    string Version,
    DateTimeOffset AcceptedAt,
    string? AppVersion,
    bool AutomaticFeaturesAcknowledged);
