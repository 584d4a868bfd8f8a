/*
 * Checks how DisplayCaptureRouter picks between its first capture and its fallback, using stub
 * captures that return a fixed result and count their calls. The fallback runs only after a
 * first-path failure that is not a cancellation. When both paths fail, the first path's message is
 * the one returned.
 */
using GaldaVio.App;
using GaldaVio.Core;
using Xunit;

namespace GaldaVio.Tests.App;

public sealed class DisplayCaptureRouterTests
{
    private static readonly DisplayDescriptor Display = new(1, "DISPLAY1", new DesktopPhysicalRect(0, 0, 1920, 1080), 96, 96, 1, true);

    /// <summary>
    /// A stub that ignores the display and token, returns the kind and message it was built with,
    /// and counts calls so the test can prove whether the fallback was reached.
    /// </summary>
    private sealed class Capture(CaptureResultKind kind, string message) : IDisplayCapture
    {
        public int Calls { get; private set; }

        public Task<CaptureResult> CaptureAsync(DisplayDescriptor source, CancellationToken cancellation)
        {
            Calls++;
            return Task.FromResult(new CaptureResult(kind, message));
        }
    }

    [Fact]
    public async Task DuplicationIsTriedOnlyWhenGraphicsCaptureFailsForAReasonOtherThanCancelling()
    {
        // DeviceUnavailable from the first capture sends the call on to the second, whose message
        // comes back.
        var failing = new Capture(CaptureResultKind.DeviceUnavailable, "primary failed");
        var duplicating = new Capture(CaptureResultKind.Success, "fallback frame");
        Assert.Equal("fallback frame", (await new DisplayCaptureRouter(failing, duplicating).CaptureAsync(Display, CancellationToken.None)).Message);
        Assert.Equal(1, duplicating.Calls);

        var working = new Capture(CaptureResultKind.Success, "primary frame");
        var unused = new Capture(CaptureResultKind.Success, "fallback frame");
        Assert.Equal("primary frame", (await new DisplayCaptureRouter(working, unused).CaptureAsync(Display, CancellationToken.None)).Message);
        var cancelled = new Capture(CaptureResultKind.Cancelled, "cancelled");
        Assert.Equal(CaptureResultKind.Cancelled, (await new DisplayCaptureRouter(cancelled, unused).CaptureAsync(Display, CancellationToken.None)).Kind);
        // The same unused stub served both the success case and the cancellation case, so zero
        // calls proves neither reached the fallback.
        Assert.Equal(0, unused.Calls);

        // When both paths fail, the first path's reason is the one reported.
        var alsoFailing = new Capture(CaptureResultKind.Unavailable, "fallback failed");
        Assert.Equal("primary failed", (await new DisplayCaptureRouter(failing, alsoFailing).CaptureAsync(Display, CancellationToken.None)).Message);
    }
}
