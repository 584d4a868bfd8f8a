/*
 * Classifies path strings and accepts only plain drive-rooted local paths, giving a short reason
 * code for anything else. TryGetTrustedFullPath checks the raw input, resolves it with
 * Path.GetFullPath, checks the resolved form again, and records every rejection it makes.
 * Rejections go to the journal given to ConfigureDiagnostics, or to a short-lived journal when
 * none was given.
 */
using GaldaVio.Diagnostics;

namespace GaldaVio.Core;

internal static class SafePath
{
    /// <summary>
    /// Shared by all callers; stays null until ConfigureDiagnostics runs, and RecordRejection falls
    /// back when it is null.
    /// </summary>
    private static DiagnosticsJournal? _diagnostics;
    public static void ConfigureDiagnostics(DiagnosticsJournal diagnostics) => _diagnostics = diagnostics;

    /// <summary>
    /// Returns null when the path is accepted, otherwise a reason code; checks run in order, so the
    /// first matching rule wins.
    /// </summary>
    public static string? GetRejectionReason(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return "empty";

        if (path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1]))
            return path.Length >= 3 && path[2] is '.' or '?' ? "device-namespace" : "unc";

        if (path.StartsWith(@"\??\", StringComparison.Ordinal))
            return "device-namespace";

        if (path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || !IsSeparator(path[2]))
            return "not-drive-rooted";

        // The search starts at index 2 to skip the drive colon, so "C:\a:b" is rejected as
        // alternate-stream.
        return path.IndexOf(':', 2) >= 0 ? "alternate-stream" : null;
    }

    public static bool IsLocalDrivePath(string? path) => GetRejectionReason(path) is null;

    public static bool TryGetTrustedFullPath(string? rawPath, string origin, out string fullPath)
    {
        fullPath = string.Empty;
        var reason = GetRejectionReason(rawPath);
        if (reason is null)
        {
            try
            {
                var candidate = Path.GetFullPath(rawPath!);
                // Checked again so that the resolved path, not just the raw input, meets the same
                // rules.
                reason = GetRejectionReason(candidate);
                if (reason is null)
                {
                    fullPath = candidate;
                    return true;
                }
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                reason = "unresolvable";
            }
        }

        RecordRejection(origin, reason);
        return false;
    }

    public static void RecordRejection(string origin, string reason)
    {
        var journal = _diagnostics;
        if (journal is not null)
        {
            journal.RecordUntrustedPathRejected(origin, reason);
            return;
        }

        try
        {
            // Created and disposed on each call when no shared journal is configured.
            using var fallback = new DiagnosticsJournal(new AppPaths());
            fallback.RecordUntrustedPathRejected(origin, reason);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Diagnostics is best-effort and cannot affect the trust decision.
        }
    }

    private static bool IsSeparator(char value) => value is '/' or '\\';
}
