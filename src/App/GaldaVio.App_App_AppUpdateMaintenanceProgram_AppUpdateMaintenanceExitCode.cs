namespace GaldaVio.App
{
    /// <summary>Defines deterministic helper exit codes for update maintenance.</summary>
    internal enum AppUpdateMaintenanceExitCode
    {

        /// <summary>The verified update was applied and app.exe was launched.</summary>
        Applied = 0,

        /// <summary>The installed release is already current.</summary>
        NoUpdate = 10,

        /// <summary>Velopack maintenance is unavailable because the app is not installed.</summary>
        NotInstalled = 11,

        /// <summary>The approved release feed was not reachable during check.</summary>
        FeedUnavailable = 12,

        /// <summary>The update check did not produce a trustworthy result.</summary>
        CheckFailed = 13,

        /// <summary>Velopack could not download and verify the release package.</summary>
        DownloadFailed = 14,

        /// <summary>A verified update could not be applied.</summary>
        ApplyFailed = 15
    }
}
