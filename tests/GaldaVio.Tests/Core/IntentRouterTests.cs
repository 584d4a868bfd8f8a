using GaldaVio.Core;
using Xunit;

namespace GaldaVio.Tests.Core;

public sealed class IntentRouterTests
{
    [Fact]
    public void EachIntentKindIsAcceptedAndSurvivesRoutingToTheRunningCopy()
    {
        (string[] Args, CaptureIntentKind Kind)[] commands =
        [
            ([], CaptureIntentKind.None),
            (["--capture=fullscreen", "--display=2"], CaptureIntentKind.CaptureFullscreen),
            (["--capture-all-displays"], CaptureIntentKind.CaptureAllDisplays),
            (["--capture=area", "--action=pin", "--timer=3"], CaptureIntentKind.CaptureArea),
            (["--capture=previous-area"], CaptureIntentKind.CapturePreviousArea),
            (["--capture=window-card"], CaptureIntentKind.CaptureWindow),
            (["--capture=scrolling"], CaptureIntentKind.CaptureScrolling),
            (["--record=area"], CaptureIntentKind.Record),
            (["--all-in-one"], CaptureIntentKind.AllInOne),
            (["--settings"], CaptureIntentKind.OpenSettings),
            (["--restore-quick-access"], CaptureIntentKind.RestoreQuickAccess),
            (["--history"], CaptureIntentKind.OpenHistory),
            (["--clipboard"], CaptureIntentKind.ImportClipboard),
            (["--ocr=lines"], CaptureIntentKind.Ocr),
            (["--desktop-icons=hide"], CaptureIntentKind.SetDesktopIcons),
            (["--diagnostics"], CaptureIntentKind.OpenDiagnostics),
            (["--exit"], CaptureIntentKind.Exit),
        ];

        foreach (var (args, kind) in commands)
        {
            var parsed = IntentRouter.ParseCommandLine(args);
            Assert.True(parsed.Accepted, string.Join(' ', args) + ": " + parsed.Message);
            Assert.Equal(kind, parsed.Intent.Kind);
            if (kind == CaptureIntentKind.None)
            {
                continue;
            }

            // A second launch hands its command to the running copy as a link; that copy must read
            // back the same intent.
            var routed = IntentRouter.ParsePipeMessage(IntentRouter.Serialize(parsed.Intent));
            Assert.True(routed.Accepted, string.Join(' ', args) + " routed: " + routed.Message);
            Assert.Equal(kind, routed.Intent.Kind);
        }

        var area = IntentRouter.ParseCommandLine(["--capture=area", "--action=pin", "--timer=3"]).Intent;
        Assert.Equal(PostCaptureAction.Pin, area.Action);
        Assert.Equal(3, area.TimerSeconds);
        Assert.Equal(2, IntentRouter.ParseCommandLine(["--capture=fullscreen", "--display=2"]).Intent.DisplayIndex);
        Assert.Same(WindowCaptureOptions.Card, IntentRouter.ParseCommandLine(["--capture=window-card"]).Intent.WindowOptions);
        Assert.Equal(RecordingSourceKind.Area, IntentRouter.ParseCommandLine(["--record=area"]).Intent.RecordingSourceKind);
    }

    [Fact]
    public void ACaptureOptionOnAControlCommandIsRejected()
    {
        var parsed = IntentRouter.ParseCommandLine(["--history", "--timer=3"]);

        Assert.False(parsed.Accepted);
        Assert.Contains("apply only to capture intents", parsed.Message);
    }
}
