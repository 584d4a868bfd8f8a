using GaldaVio.App;
using GaldaVio.Core;
using GaldaVio.Diagnostics;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.App;

// Their AppPaths takes the data folder of the moment: never while another test points it elsewhere.
[Collection("XDG_DATA_HOME")]
public sealed class SingleInstanceRoutingTests
{
    [Fact]
    public async Task ASecondLaunchHandsItsIntentToTheOwnerThroughThePipe()
    {
        using var diagnostics = new DiagnosticsJournal(new AppPaths());
        var received = new TaskCompletionSource<CaptureIntent>(TaskCreationOptions.RunContinuationsAsynchronously);
        // One launch a pipe server: on Linux a client that connects while the owner is between two
        // listening instances is reset, which Windows never does; a server just started listens.
        async Task<SingleInstanceRouteResult> Route(CaptureIntent intent)
        {
            using var server = SingleInstanceOwner.CreatePipeServer(sent =>
            {
                received.TrySetResult(sent);
                return Task.CompletedTask;
            }, diagnostics);
            server.Start();
            return await Task.Run(() => SingleInstanceOwner.RouteToOwner(intent));
        }

        var parsed = IntentRouter.ParseCommandLine(["--capture=area", "--timer=3"]);
        Assert.True(parsed.Accepted);
        var routed = await Route(parsed.Intent);
        Assert.True(routed.Connected);
        Assert.True(routed.Accepted);
        var handled = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(IntentRouter.Serialize(parsed.Intent), IntentRouter.Serialize(handled));

        // The owner parses what it is sent again; a recording timer out of range comes back
        // rejected, with the owner's reason.
        var recording = IntentRouter.ParseCommandLine(["--recording=display"]);
        Assert.True(recording.Accepted);
        var rejected = await Route(recording.Intent with { TimerSeconds = 99 });
        Assert.True(rejected.Connected);
        Assert.False(rejected.Accepted);
        Assert.Contains("timer", rejected.Message, StringComparison.OrdinalIgnoreCase);
    }
}
