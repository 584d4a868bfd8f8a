/*
 * Checks that IntentRouter.ParseCommandLine accepts one command line for each intent kind. It also
 * checks that each parsed intent survives Serialize followed by ParsePipeMessage, keeping its kind
 * and options. A capture-only option on a control command must be refused with a message.
 */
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
            (["--capture=window-card", "--action=save"], CaptureIntentKind.CaptureWindow),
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

        var routedIntents = new Dictionary<CaptureIntentKind, CaptureIntent>();
        // Each failure message includes the arguments and the parser's own message, so a broken
        // case names itself.
        foreach (var (args, kind) in commands)
        {
            var parsed = IntentRouter.ParseCommandLine(args);
            Assert.True(parsed.Accepted, string.Join(' ', args) + ": " + parsed.Message);
            Assert.Equal(kind, parsed.Intent.Kind);
            // With no arguments there is no intent, so nothing is routed.
            if (kind == CaptureIntentKind.None)
            {
                continue;
            }

            // A second launch hands its command to the running copy as a link; that copy must read
            // back the same intent.
            var routed = IntentRouter.ParsePipeMessage(IntentRouter.Serialize(parsed.Intent));
            // Serialize produces the text that the second launch sends, and ParsePipeMessage reads
            // it back. Both must accept every kind.
            Assert.True(routed.Accepted, string.Join(' ', args) + " routed: " + routed.Message);
            Assert.Equal(kind, routed.Intent.Kind);
            // Only the routed copies are kept, so the checks below read what the running copy
            // would receive.
            routedIntents[kind] = routed.Intent;
        }

        // The options arrive as given; without --action none arrives, so the running copy applies
        // its own default action, as it does for a capture it starts itself.
        var area = routedIntents[CaptureIntentKind.CaptureArea];
        Assert.Equal(PostCaptureAction.Pin, area.Action);
        Assert.Equal(3, area.TimerSeconds);
        Assert.Equal(2, routedIntents[CaptureIntentKind.CaptureFullscreen].DisplayIndex);
        Assert.Null(routedIntents[CaptureIntentKind.CaptureFullscreen].Action);
        Assert.Equal(PostCaptureAction.Save, routedIntents[CaptureIntentKind.CaptureWindow].Action);
        // Assert.Same requires the very same Card instance, so routing must map back to the shared
        // options object rather than build an equal copy.
        Assert.Same(WindowCaptureOptions.Card, routedIntents[CaptureIntentKind.CaptureWindow].WindowOptions);
        // --record=area routes to Record, with Area as its source kind.
        Assert.Equal(RecordingSourceKind.Area, routedIntents[CaptureIntentKind.Record].RecordingSourceKind);
    }

    [Fact]
    public void ACaptureOptionOnAControlCommandIsRejected()
    {
        // --timer is a capture option and --history is a control command, so this pair is refused.
        var parsed = IntentRouter.ParseCommandLine(["--history", "--timer=3"]);

        Assert.False(parsed.Accepted);
        Assert.Contains("apply only to capture intents", parsed.Message);
    }
}
