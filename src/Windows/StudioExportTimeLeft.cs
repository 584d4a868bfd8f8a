using System.Diagnostics;

namespace GaldaVio.Windows;

/// <summary>
/// Estimates the time an export has left from how fast its percentage has moved so far. The
/// estimate is smoothed so the card does not jump between readings.
/// </summary>
internal sealed class StudioExportTimeLeft
{
    /// <summary>
    /// No estimate is shown in the first 3 s or below 3 %, when the rate says little yet.
    /// </summary>
    private const double MinimumElapsedSeconds = 3;
    private const int MinimumPercent = 3;
    private const double Smoothing = 0.25;

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private string? _stage;
    private double _stageStartSeconds;
    private int _stageStartPercent;
    private double? _smoothedSeconds;

    /// <summary>
    /// Returns text such as "about 2 min left", or null while there is no estimate yet. A new
    /// stage restarts the measurement, since stages run at different speeds.
    /// </summary>
    public string? Update(int percent, string stage)
    {
        double now = _clock.Elapsed.TotalSeconds;
        percent = Math.Clamp(percent, 0, 100);
        if (!string.Equals(stage, _stage, StringComparison.Ordinal))
        {
            _stage = stage;
            _stageStartSeconds = now;
            _stageStartPercent = percent;
            _smoothedSeconds = null;
        }

        double elapsed = now - _stageStartSeconds;
        int done = percent - _stageStartPercent;
        if (percent >= 100 || elapsed < MinimumElapsedSeconds || done < MinimumPercent)
        {
            return null;
        }

        double remaining = elapsed / done * (100 - percent);
        _smoothedSeconds = _smoothedSeconds is { } previous
            ? previous + (remaining - previous) * Smoothing
            : remaining;
        return Format(_smoothedSeconds.Value);
    }

    private static string Format(double seconds)
    {
        if (seconds < 10) return "a few seconds left";
        if (seconds < 60) return $"about {Math.Ceiling(seconds / 5) * 5:0} s left";
        if (seconds < 3600) return $"about {Math.Round(seconds / 60):0} min left";
        return $"about {seconds / 3600:0.#} h left";
    }
}
