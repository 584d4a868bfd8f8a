/*
 * Builds the list of video capture cameras and, for one camera, the capture formats it offers.
 * EnumerateAsync takes devices from WinRT enumeration, then appends DirectShow-only cameras
 * gathered on a separate MTA thread, which is handed the WinRT list. EnumerateFormats opens a
 * shared read-only MediaCapture on the device, picks a color frame source through
 * SelectColorSource, converts its formats with ToFormat, then filters and sorts them. Timeouts and
 * the caught failure types yield an empty list instead of an exception.
 */
using GaldaVio.Core;
using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

internal static class RecordingCameraDeviceCatalog
{
    public static async Task<IReadOnlyList<RecordingCameraDeviceDescriptor>> EnumerateAsync(
        CancellationToken cancellation = default)
    {
        var devices = await global::Windows.Devices.Enumeration.DeviceInformation
            .FindAllAsync(global::Windows.Devices.Enumeration.DeviceClass.VideoCapture)
            .AsTask(cancellation)
            .ConfigureAwait(false);
        // Entries with a blank Id are dropped, and a blank name becomes "Camera".
        var listed = devices
            .Where(device => !string.IsNullOrWhiteSpace(device.Id))
            .Select(device => new RecordingCameraDeviceDescriptor(
                device.Id,
                string.IsNullOrWhiteSpace(device.Name) ? "Camera" : device.Name))
            .ToArray();
        var extra = EnumerateDirectShowExtras(listed);
        // WinRT-listed cameras keep their order and come before the DirectShow extras.
        return [.. listed, .. extra];
    }

    // WinRT enumeration misses cameras that are exposed only through DirectShow;
    // those are collected separately and appended after the listed cameras.
    private static IReadOnlyList<RecordingCameraDeviceDescriptor> EnumerateDirectShowExtras(
        IReadOnlyList<RecordingCameraDeviceDescriptor> listed)
    {
        // Device monikers require an MTA thread; the UI thread is STA.
        IReadOnlyList<RecordingCameraDeviceDescriptor> extra = Array.Empty<RecordingCameraDeviceDescriptor>();
        var thread = new Thread(() =>
            extra = RecordingDirectShowCameras.Extra(listed))
        {
            IsBackground = true,
            Name = "GaldaVio DirectShow cameras",
        };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        // Join returns false if the worker is still running after five seconds; the caller then
        // gets no extras, and the background flag keeps that thread from holding the process open.
        return thread.Join(TimeSpan.FromSeconds(5)) ? extra : Array.Empty<RecordingCameraDeviceDescriptor>();
    }

    public static IReadOnlyList<RecordingCameraFormat> EnumerateFormats(string? deviceId)
    {
        // DirectShow ids get no format list here.
        if (RecordingDirectShowCameras.IsDirectShowId(deviceId))
            return Array.Empty<RecordingCameraFormat>();
        using var apartment = new RoApartmentScope();
        using var capture = new global::Windows.Media.Capture.MediaCapture();
        try
        {
            var settings = new global::Windows.Media.Capture.MediaCaptureInitializationSettings
            {
                StreamingCaptureMode = global::Windows.Media.Capture.StreamingCaptureMode.Video,
                MemoryPreference = global::Windows.Media.Capture.MediaCaptureMemoryPreference.Cpu,
                SharingMode = global::Windows.Media.Capture.MediaCaptureSharingMode.SharedReadOnly,
            };
            // With a null id, VideoDeviceId stays unset and MediaCapture uses its default video
            // device.
            if (deviceId is not null)
                settings.VideoDeviceId = deviceId;
            // A faulted initialization surfaces from Wait as an AggregateException, which is why
            // that type is in the catch filter below.
            if (!capture.InitializeAsync(settings).AsTask().Wait(TimeSpan.FromSeconds(5)))
                return Array.Empty<RecordingCameraFormat>();
            var source = SelectColorSource(capture);
            if (source is null)
                return Array.Empty<RecordingCameraFormat>();
            // Formats under 64x64 or below 5 fps are dropped; Distinct uses the format type's
            // equality. Order is by pixel count, then frame rate: 1920x1080 (2,073,600 pixels)
            // precedes 1280x720, and at equal size 60 fps precedes 30.
            return source.SupportedFormats
                .Select(ToFormat)
                .Where(format => format.Width >= 64 &&
                                 format.Height >= 64 &&
                                 format.FrameRate >= 5)
                .Distinct()
                .OrderByDescending(format => format.Width * format.Height)
                .ThenByDescending(format => format.FrameRate)
                .ToArray();
        }
        catch (Exception exception) when (
            exception is COMException or
            UnauthorizedAccessException or
            InvalidOperationException or
            AggregateException)
        {
            return Array.Empty<RecordingCameraFormat>();
        }
    }

    internal static RecordingCameraFormat ToFormat(global::Windows.Media.Capture.Frames.MediaFrameFormat format)
    {
        var numerator = format.FrameRate?.Numerator ?? 0;
        var denominator = format.FrameRate?.Denominator ?? 0;
        // A missing frame rate gives 0/0 and so 0, which EnumerateFormats then filters out;
        // 30000/1001 is 29.97 and rounds to 30.
        var frameRate = denominator == 0
            ? 0
            : (int)Math.Round(numerator / (double)denominator);
        return new RecordingCameraFormat(
            (int)format.VideoFormat.Width,
            (int)format.VideoFormat.Height,
            frameRate);
    }

    internal static global::Windows.Media.Capture.Frames.MediaFrameSource? SelectColorSource(
        global::Windows.Media.Capture.MediaCapture capture)
    {
        var sources = capture.FrameSources.Values
            .Where(source => source.Info.SourceKind == global::Windows.Media.Capture.Frames.MediaFrameSourceKind.Color)
            .ToArray();
        // Prefers a color source of the VideoRecord stream type, then VideoPreview, then any color
        // source, and returns null when there is none.
        return sources.FirstOrDefault(source =>
                 source.Info.MediaStreamType == global::Windows.Media.Capture.MediaStreamType.VideoRecord) ??
               sources.FirstOrDefault(source =>
                 source.Info.MediaStreamType == global::Windows.Media.Capture.MediaStreamType.VideoPreview) ??
               sources.FirstOrDefault();
    }
}
