/*
 * Drives AutomationService.HandleAsync directly with requests named by method, using a service
 * built on null dependencies and a settings delegate. It checks the unknown-method code and that
 * every name in AutomationTools.Names is dispatched. With AutomationMode.Off, six listed tools
 * must be refused as automation-off, while status and sequence_status still answer.
 */
using GaldaVio.Automation;
using GaldaVio.Core;
using Xunit;

namespace GaldaVio.Tests.Automation;

// Their AppPaths takes the data folder of the moment: never while another test points it elsewhere.
[Collection("XDG_DATA_HOME")]
public sealed class AutomationDispatchTests
{
    /// <summary>
    /// Passes null for the first five dependencies, plus an empty OCR provider map, fresh AppPaths
    /// and a delegate returning the given settings, so each test chooses the settings the service
    /// reads.
    /// </summary>
    private static AutomationService Service(AppSettings settings) =>
        new(null!, null!, null!, null!, null!, new Dictionary<OcrProviderBackend, IUserOcrProvider>(), new AppPaths(), () => settings);

    [Fact]
    public async Task AnUnknownMethodFailsWithItsOwnCode()
    {
        using var service = Service(new AppSettings());
        // The request id 7 must be echoed in the failure response.
        var response = await service.HandleAsync(new AutomationRequest(7, "session", "test", "no_such_method"), CancellationToken.None);
        Assert.False(response.Ok);
        Assert.Equal(7, response.Id);
        Assert.Equal("unknown-method", response.Code);
    }

    [Fact]
    public async Task EveryListedToolIsDispatchedAndOffRefusesWhatNeedsConsent()
    {
        using var service = Service(new AppSettings { AutomationMode = AutomationMode.Off });
        foreach (var name in AutomationTools.Names)
        {
            var response = await service.HandleAsync(new AutomationRequest(1, "session", "test", name), CancellationToken.None);
            Assert.NotEqual("unknown-method", response.Code);
            // These six tools must be refused with automation-off; the other names only need to be
            // recognised, whatever their result.
            if (name is "list_windows" or "capture_screenshot" or "describe_screen" or "record_video" or "capture_sequence" or "run_walkthrough")
            {
                Assert.Equal("automation-off", response.Code);
            }
        }

        var status = await service.HandleAsync(new AutomationRequest(2, "session", "test", "status"), CancellationToken.None);
        Assert.True(status.Ok);
        // status answers even when automation is Off, reporting the mode and that the session is
        // not approved.
        Assert.Equal("Off", status.Result!.Value.GetProperty("automationMode").GetString());
        Assert.False(status.Result!.Value.GetProperty("sessionApproved").GetBoolean());
        var run = await service.HandleAsync(new AutomationRequest(3, "session", "test", "sequence_status"), CancellationToken.None);
        // sequence_status with no run started returns the no-run code.
        Assert.Equal("no-run", run.Code);
    }
}
