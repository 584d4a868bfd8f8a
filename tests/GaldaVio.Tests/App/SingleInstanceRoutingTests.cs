using GaldaVio.App;
using GaldaVio.Core;
using GaldaVio.Diagnostics;
using Xunit;

namespace GaldaVio.Tests.App;

public sealed class SingleInstanceRoutingTests
{
    [Fact]
    public async Task ASecondLaunchHandsItsIntentToTheOwnerThroughThePipe()
    {
        using var diagnostics = new DiagnosticsJournal(new AppPaths());
        var received = new TaskCompletionSource<CaptureIntent>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var server = SingleInstanceOwner.CreatePipeServer(intent =>
        {
            received.TrySetResult(intent);
            return Task.CompletedTask;
        }, diagnostics);
        server.Start();

        var parsed = IntentRouter.ParseCommandLine(["--capture=area", "--timer=3"]);
        Assert.True(parsed.Accepted);
        var routed = await Task.Run(() => SingleInstanceOwner.RouteToOwner(parsed.Intent));
        Assert.True(routed.Connected);
        Assert.True(routed.Accepted);
        var handled = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(IntentRouter.Serialize(parsed.Intent), IntentRouter.Serialize(handled));

        // The owner parses what it is sent again; a recording timer out of range comes back
        // rejected, with the owner's reason.
        var recording = IntentRouter.ParseCommandLine(["--recording=display"]);
        Assert.True(recording.Accepted);
        var rejected = await Task.Run(() => SingleInstanceOwner.RouteToOwner(recording.Intent with { TimerSeconds = 99 }));
        Assert.True(rejected.Connected);
        Assert.False(rejected.Accepted);
        Assert.Contains("timer", rejected.Message, StringComparison.OrdinalIgnoreCase);
    }
}
