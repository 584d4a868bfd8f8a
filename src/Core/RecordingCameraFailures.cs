/*
 * Turns a camera failure detail code into a message for the user. Describe drops everything after
 * the first colon, matches the remaining base code, and gives the capture, frame and device
 * failures one shared message. Any unknown code falls back to a generic sentence that quotes the
 * full detail code, suffix included.
 */
namespace GaldaVio.Core;

internal static class RecordingCameraFailures
{
    /// <summary>
    /// A null detailCode throws when Split is called on it. An empty string reaches the fallback
    /// and prints empty parentheses.
    /// </summary>
    public static string Describe(string detailCode)
    {
        // Detail codes may carry a suffix (e.g. <code>:frame-timeout) for diagnostics.
        var code = detailCode.Split(':')[0];
        // Phrased from the user's side, not the implementation's.
        return code switch
        {
            "recording-camera-first-frame-timeout" =>
                "The camera sent no picture within 5 seconds, so the video was saved without it. " +
                "For the OBS Virtual Camera, start it in OBS first.",
            "recording-camera-startup-timeout" =>
                "The camera took too long to start, so the video was saved without it.",
            "recording-camera-permission-denied" =>
                "Windows refused access to the camera. Another app may be using it.",
            "recording-camera-selected-device-unavailable" =>
                "The camera couldn't be opened. It may be unplugged or in use by another app.",
            "recording-camera-default-device-unavailable" =>
                "No camera could be opened.",
            "recording-camera-capture-failed" or
            "recording-camera-frame-failed" or
            "recording-camera-device-failed" =>
                "The camera stopped during the take, so it wasn't kept.",
            "recording-camera-no-frames" =>
                "The camera sent no pictures during the take.",
            _ => "The camera track couldn't be saved (" + detailCode + ")."
        };
    }
}
