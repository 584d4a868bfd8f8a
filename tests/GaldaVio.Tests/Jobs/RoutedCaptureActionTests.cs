using GaldaVio.Core;
using Xunit;

namespace GaldaVio.Tests.Jobs;

public sealed class RoutedCaptureActionTests
{
    [Fact]
    public void ACaptureRoutedToTheRunningCopyKeepsItsActionOrTheLackOfOne()
    {
        // Without --action the running copy must apply its own default action, as it does for a
        // capture it starts itself; a given action must arrive as given.
        var plain = IntentRouter.ParsePipeMessage(
            IntentRouter.Serialize(IntentRouter.ParseCommandLine(["--capture=area"]).Intent));
        var save = IntentRouter.ParsePipeMessage(
            IntentRouter.Serialize(IntentRouter.ParseCommandLine(["--capture=window-card", "--action=save"]).Intent));

        Assert.True(plain.Accepted, plain.Message);
        Assert.Equal(CaptureIntentKind.CaptureArea, plain.Intent.Kind);
        Assert.Null(plain.Intent.Action);
        Assert.True(save.Accepted, save.Message);
        Assert.Equal(PostCaptureAction.Save, save.Intent.Action);
        Assert.Same(WindowCaptureOptions.Card, save.Intent.WindowOptions);
    }
}
