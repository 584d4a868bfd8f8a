using System.Text.Json.Nodes;
using GaldaVio.Automation;
using GaldaVio.Core;
using Xunit;

namespace GaldaVio.Tests.Automation;

// Their AppPaths takes the data folder of the moment: never while another test points it elsewhere.
[Collection("XDG_DATA_HOME")]
public sealed class McpStdioServerTests
{
    [Fact]
    public void AnswersAnAgentOverStandardInputAndOutput()
    {
        var pipe = "GaldaVio.Tests.NoTray." + Guid.NewGuid().ToString("N");
        var input = new StringReader(string.Join('\n',
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","clientInfo":{"name":"test-agent"}}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"list_intro_styles","arguments":{}}}""",
            """{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"list_windows","arguments":{}}}""",
            """{"jsonrpc":"2.0","id":5,"method":"tools/call","params":{"name":"no_such_tool","arguments":{}}}""",
            """{"jsonrpc":"2.0","id":6,"method":"no/such/method"}""",
            """{"jsonrpc":"2.0","id":7,"method":""",
            ""));
        var output = new StringWriter();

        Assert.Equal(0, McpStdioServer.Run(input, output, pipe));

        var replies = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonNode.Parse(line)!.AsObject()).ToList();
        // The notification is not answered; every other line is, once.
        Assert.Equal(7, replies.Count);
        JsonObject Reply(int id) => replies.Single(reply => reply["id"] is JsonValue value && value.GetValue<int>() == id);

        var initialize = Reply(1)["result"]!;
        Assert.Equal("2025-06-18", (string?)initialize["protocolVersion"]);
        Assert.NotNull(initialize["capabilities"]!["tools"]);

        var tools = Reply(2)["result"]!["tools"]!.AsArray().Select(tool => (string)tool!["name"]!).ToArray();
        Assert.Equal(McpIntroStyleTools.Names.Concat(AutomationTools.Names).Order(), tools.Order());
        Assert.Contains("list_intro_styles", tools);
        Assert.Contains("capture_screenshot", tools);

        // An intro-style tool is answered here, without the tray, behind the licence: none is stored here.
        var styles = Reply(3)["result"]!;
        Assert.True((bool)styles["isError"]!);
        Assert.Contains("not licensed", (string)styles["content"]![0]!["text"]!);

        // An automation tool needs the tray; with none running the tool says so as an error.
        var noTray = Reply(4)["result"]!;
        Assert.True((bool)noTray["isError"]!);
        Assert.Contains("not running", (string)noTray["content"]![0]!["text"]!);

        Assert.Equal(-32602, (int)Reply(5)["error"]!["code"]!);
        Assert.Equal(-32601, (int)Reply(6)["error"]!["code"]!);
        var malformed = replies.Single(reply => reply["id"] is null);
        Assert.Equal(-32700, (int)malformed["error"]!["code"]!);
    }

    [Fact]
    public void AnAutomationToolReachesTheTrayThroughTheAutomationPipe()
    {
        using var service = new AutomationService(null!, null!, null!, null!, null!,
            new Dictionary<OcrProviderBackend, IUserOcrProvider>(), new AppPaths(), () => new AppSettings { AutomationMode = AutomationMode.Off });
        // One call a pipe server: on Linux a client that connects while the server is between two
        // listening instances is reset, which Windows never does; a server just started listens.
        JsonNode Call(string tool)
        {
            using var pipe = new AutomationPipeServer(service);
            pipe.Start();
            var output = new StringWriter();
            var call = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "tools/call", ["params"] = new JsonObject { ["name"] = tool } };
            Assert.Equal(0, McpStdioServer.Run(new StringReader(call.ToJsonString() + "\n"), output));
            return JsonNode.Parse(output.ToString())!["result"]!;
        }

        // The tray's answer becomes the tool result: its status, and its refusal as the tool's error.
        var status = Call("status");
        Assert.False((bool)status["isError"]!, (string?)status["content"]![0]!["text"]);
        Assert.Equal("Off", (string?)JsonNode.Parse((string)status["content"]![0]!["text"]!)!["automationMode"]);
        var refused = Call("list_windows");
        Assert.True((bool)refused["isError"]!);
        Assert.Contains("[automation-off]", (string)refused["content"]![0]!["text"]!);
    }
}
