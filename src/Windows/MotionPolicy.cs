using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// The process-wide motion level. The user's preference decides it, except that Automatic turns
/// motion down to Reduced while Windows animation effects are off, battery saver is on or the
/// session is Remote Desktop.
/// </summary>
internal static class MotionPolicy
{
    private static readonly object Gate = new();
    private static AnimationPreference _preference = AnimationPreference.Automatic;
    private static MotionLevel _level = Resolve(AnimationPreference.Automatic);

    /// <summary>Raised, on the thread that changed the preference, whenever the level may have changed.</summary>
    public static event EventHandler? Changed;

    public static AnimationPreference Preference
    {
        get { lock (Gate) return _preference; }
    }

    public static MotionLevel Level
    {
        get { lock (Gate) return _level; }
    }

    /// <summary>Cinematic slows every transition by <see cref="UiMotion.CinematicFactor"/>.</summary>
    public static bool Cinematic => Preference == AnimationPreference.Cinematic;

    /// <summary>Composited (GPU) window transitions run only at full motion in a local session.</summary>
    public static bool GpuTransitions => Level == MotionLevel.Full && !SystemInformation.TerminalServerSession;

    /// <summary>Sets the preference read from settings at start.</summary>
    public static void Initialize(AnimationPreference preference) => SetPreference(preference);

    public static void SetPreference(AnimationPreference preference)
    {
        lock (Gate)
        {
            _preference = preference;
            _level = Resolve(preference);
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>One sentence for the settings page, such as "Reduced motion (battery saver)."</summary>
    public static string Describe()
    {
        AnimationPreference preference = Preference;
        MotionLevel level = Level;
        string text = level switch
        {
            MotionLevel.Off => "Motion off",
            MotionLevel.Reduced => "Reduced motion",
            _ => preference == AnimationPreference.Cinematic ? "Cinematic motion" : "Full motion"
        };
        string? reason = preference == AnimationPreference.Automatic ? AutomaticReason() : null;
        return reason is null ? text + "." : $"{text} ({reason}).";
    }

    /// <summary>The motion state recorded in a diagnostics bundle.</summary>
    public static IReadOnlyDictionary<string, string> DiagnosticsSnapshot()
    {
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["preference"] = Preference.ToString(),
            ["level"] = Level.ToString(),
            ["cinematic"] = Cinematic ? "true" : "false",
            ["gpuTransitions"] = GpuTransitions ? "true" : "false",
            ["uiEffectsEnabled"] = SystemInformation.UIEffectsEnabled ? "true" : "false",
            ["batterySaver"] = BatterySaverOn() ? "true" : "false",
            ["remoteSession"] = SystemInformation.TerminalServerSession ? "true" : "false",
            ["description"] = Describe()
        };
    }

    private static MotionLevel Resolve(AnimationPreference preference) => preference switch
    {
        AnimationPreference.Off => MotionLevel.Off,
        AnimationPreference.Reduced => MotionLevel.Reduced,
        AnimationPreference.Full or AnimationPreference.Cinematic => MotionLevel.Full,
        _ => AutomaticReason() is null ? MotionLevel.Full : MotionLevel.Reduced
    };

    private static string? AutomaticReason()
    {
        if (!SystemInformation.UIEffectsEnabled) return "Windows animation effects are off";
        if (BatterySaverOn()) return "battery saver";
        if (SystemInformation.TerminalServerSession) return "Remote Desktop";
        return null;
    }

    private static bool BatterySaverOn()
    {
        try
        {
            return GetSystemPowerStatus(out SystemPowerStatus status) && status.SystemStatusFlag == 1;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte AcLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
