namespace GaldaVio.App
{
    /// <summary>Describes the user-visible result of checking the approved update feed.</summary>
    internal enum AppUpdateCheckKind
    {

        /// <summary>A newer signed application release is available.</summary>
        Available,

        /// <summary>The installed release is already current.</summary>
        UpToDate,

        /// <summary>Velopack is unavailable because the app is not installed.</summary>
        NotInstalled,

        /// <summary>The approved HTTPS update feed could not be reached.</summary>
        FeedUnavailable,

        /// <summary>The update feed returned an invalid or untrusted response.</summary>
        Failed
    }
}
