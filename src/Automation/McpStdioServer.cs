/*
 * Runs a line-based JSON-RPC loop for an agent and routes each tool call either to code in this
 * process or to the tray. Run reads standard input one line at a time, rejects lines that do not
 * parse or are not valid requests, and skips notifications. It answers initialize, ping and
 * tools/list at once, and runs each tools/call on the thread pool. One Session is shared by all
 * those tasks: it holds a lock so replies never interleave, a random session id, the client name
 * taken from initialize, and a request counter. Session.Call checks the intro-style names first
 * (after a licence check), then the automation names, and sends the latter as one request and one
 * reply over a named pipe.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GaldaVio.App;
using GaldaVio.Core;

namespace GaldaVio.Automation;

/// <summary>
/// GaldaVio Pro as an MCP server for an AI agent that starts it with <see cref="Argument"/>: JSON-RPC
/// 2.0 over standard input and output, one message a line. The intro-style tools are answered in
/// this process; every other tool is handed to the running tray over the automation pipe, whose
/// reply becomes the tool's result. This process never takes the single-instance lock and never
/// writes the settings: the tray owns both.
/// </summary>
internal static class McpStdioServer
{
    /// <summary>The argument the setup snippet writes for the agent to start this server with.</summary>
    public const string Argument = AgentClients.McpArgument;

    /// <summary>
    /// Reported as serverInfo.name in the initialize reply.
    /// </summary>
    private const string ServerName = "galdavio-pro";
    /// <summary>
    /// Answered when the client asks for no version or for one not in ProtocolVersions. For
    /// example, a client asking for 2023-01-01 gets 2025-06-18, while one asking for 2024-11-05
    /// gets 2024-11-05 back.
    /// </summary>
    private const string DefaultProtocolVersion = "2025-06-18";
    private static readonly string[] ProtocolVersions = ["2024-11-05", "2025-03-26", "2025-06-18"];
    /// <summary>
    /// How long CallTray waits for the tray's pipe before reporting that the tray is not running.
    /// </summary>
    private const int ConnectTimeoutMilliseconds = 2000;

    /// <summary>
    /// True when any argument equals Argument, ignoring case; partial matches do not count.
    /// </summary>
    public static bool IsRequested(string[] args) =>
        args.Any(arg => string.Equals(arg, Argument, StringComparison.OrdinalIgnoreCase));

    public static int Run()
    {
        // UTF-8 without a byte-order mark, so the first line the agent reads starts with the JSON
        // itself and not with a BOM.
        var encoding = new UTF8Encoding(false);
        using var input = new StreamReader(Console.OpenStandardInput(), encoding);
        // AutoFlush sends each reply as soon as it is written, instead of holding it in the
        // buffer.
        using var output = new StreamWriter(Console.OpenStandardOutput(), encoding) { AutoFlush = true };
        return Run(input, output);
    }

    /// <summary>
    /// Serves until the agent closes standard input. Tool calls run side by side, so a long
    /// recording never holds up a status question; each answer is written whole, on its own line.
    /// </summary>
    internal static int Run(TextReader input, TextWriter output, string pipeName = AutomationJson.PipeName)
    {
        // The pipeName parameter lets a caller point tool calls at a pipe other than the tray's
        // default.
        var session = new Session(output, pipeName);
        // Tracks in-flight tool calls so that Run can wait for them before the output is disposed.
        var calls = new List<Task>();
        // ReadLine returns null when the agent closes standard input, which ends the loop.
        while (input.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            JsonObject? message;
            try
            {
                // A line that is valid JSON but not an object, such as a JSON-RPC batch array,
                // gives null here and is answered below as an invalid request.
                message = JsonNode.Parse(line) as JsonObject;
            }
            catch (JsonException)
            {
                // The id is unknown at this point, so the error carries a null id.
                session.Write(Error(null, -32700, "Parse error: each line must be one JSON-RPC message."));
                continue;
            }

            // DeepClone is needed because the id node still belongs to message, and a JsonNode
            // cannot be added to a second parent, which the reply object would do.
            var id = message?["id"]?.DeepClone();
            // Only a string method counts; a numeric or missing method becomes null.
            var method = message?["method"] is JsonValue value && value.TryGetValue(out string? name) ? name : null;
            if (message is null || method is null)
            {
                session.Write(Error(id, -32600, "Invalid request: a JSON-RPC 2.0 object with a method is expected."));
                continue;
            }

            // A message without an id is a notification (initialized, cancelled): it gets no answer.
            if (!message.ContainsKey("id"))
            {
                continue;
            }

            // params that is missing or not an object gives null. tools/call then finds no name
            // and answers Unknown tool: (none).
            var parameters = message["params"] as JsonObject;
            switch (method)
            {
                case "initialize":
                    session.Write(Result(id, session.Initialize(parameters)));
                    break;
                case "ping":
                    session.Write(Result(id, new JsonObject()));
                    break;
                case "tools/list":
                    session.Write(Result(id, new JsonObject { ["tools"] = new JsonArray(ToolList()) }));
                    break;
                case "tools/call":
                    // Finished tasks are dropped here so the list stays short over a long session.
                    calls.RemoveAll(call => call.IsCompleted);
                    // Running the call off this thread lets the loop keep reading. Replies may
                    // therefore arrive out of order, and the id pairs each reply with its request.
                    calls.Add(Task.Run(() => session.Write(session.Call(id, parameters))));
                    break;
                default:
                    session.Write(Error(id, -32601, "Method not found: " + method));
                    break;
            }
        }

        // Waits for every outstanding call so its reply is written before Run returns. If any call
        // task threw, WaitAll throws an AggregateException.
        Task.WaitAll(calls);
        return 0;
    }

    private static JsonNode[] ToolList()
    {
        static JsonObject Tool(string name, string description, JsonObject schema) =>
            new() { ["name"] = name, ["description"] = description, ["inputSchema"] = schema };

        // Intro-style tools are listed first, then the automation tools, each wrapped by Tool.
        return [.. McpIntroStyleTools.Schemas(Tool), .. AutomationTools.Schemas(Tool)];
    }

    private static JsonObject Result(JsonNode? id, JsonObject result) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };

    private static JsonObject Error(JsonNode? id, int code, string message) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    /// <summary>
    /// The first content block is always the text block. An image block, when given, follows it.
    /// </summary>
    private static JsonObject ToolResult(string text, bool isError, JsonObject? image = null)
    {
        var content = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text });
        if (image is not null)
        {
            content.Add(image);
        }

        // isError marks a failed tool inside a successful JSON-RPC result, unlike Error, which
        // fails the request itself.
        return new JsonObject { ["content"] = content, ["isError"] = isError };
    }

    private sealed class Session(TextWriter output, string pipeName)
    {
        /// <summary>
        /// Guards the output, because Write is called from the reader thread and from every call
        /// task.
        /// </summary>
        private readonly object _writeLock = new();
        /// <summary>
        /// A per-process id in the N format (32 hex digits, no hyphens). It is sent with every tray
        /// request alongside the request number.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Set by Initialize on the reader thread. Calls that arrive before initialize carry mcp.
        /// </summary>
        private string _client = "mcp";
        /// <summary>
        /// Incremented with Interlocked, so concurrent calls get distinct numbers starting at 1.
        /// </summary>
        private long _nextRequest;

        public void Write(JsonObject message)
        {
            // Serialising outside the lock keeps the lock held only for the write itself.
            var line = message.ToJsonString();
            lock (_writeLock)
            {
                output.WriteLine(line);
                // The explicit Flush is needed when the TextWriter passed to Run does not
                // auto-flush.
                output.Flush();
            }
        }

        public JsonObject Initialize(JsonObject? parameters)
        {
            // A missing, non-string or blank client name keeps the current name.
            if (parameters?["clientInfo"]?["name"] is JsonValue name && name.TryGetValue(out string? client) && !string.IsNullOrWhiteSpace(client))
            {
                _client = client;
            }

            var asked = parameters?["protocolVersion"] is JsonValue version && version.TryGetValue(out string? text) ? text : null;
            return new JsonObject
            {
                ["protocolVersion"] = asked is not null && ProtocolVersions.Contains(asked) ? asked : DefaultProtocolVersion,
                ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
                ["serverInfo"] = new JsonObject
                {
                    ["name"] = ServerName,
                    ["version"] = typeof(McpStdioServer).Assembly.GetName().Version?.ToString() ?? "1.0.0",
                },
            };
        }

        public JsonObject Call(JsonNode? id, JsonObject? parameters)
        {
            var name = parameters?["name"] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
            // Missing or non-object arguments become an empty object.
            var arguments = parameters?["arguments"] as JsonObject ?? new JsonObject();
            // Intro-style names are checked first, so a name in both lists would be answered here.
            if (name is not null && McpIntroStyleTools.Names.Contains(name))
            {
                // The tray's tools run behind its licence gate; the ones answered here check it too.
                if (!LicenseGate.IsLicensedWithoutDialog(new AppPaths()))
                {
                    return Result(id, ToolResult("GaldaVio Pro is not licensed on this PC: start it and enter a licence key.", isError: true));
                }

                return Result(id, CallIntroTool(name, arguments));
            }

            if (name is not null && AutomationTools.Names.Contains(name))
            {
                return Result(id, CallTray(name, arguments));
            }

            // A JSON-RPC error with code -32602, not a tool result.
            return Error(id, -32602, "Unknown tool: " + (name ?? "(none)"));
        }

        /// <summary>
        /// Only the listed exception types become a tool error. Any other exception escapes the
        /// call task.
        /// </summary>
        private static JsonObject CallIntroTool(string name, JsonObject arguments)
        {
            JsonObject result;
            try
            {
                result = McpIntroStyleTools.Call(name, arguments);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException
                or ArgumentException or JsonException or InvalidDataException or FormatException or NotSupportedException)
            {
                return ToolResult(exception.Message, isError: true);
            }

            JsonObject? image = null;
            // The base64 picture is moved out of the JSON into an MCP image block, and both keys
            // are removed so the data is not repeated in the text.
            if (result[McpIntroStyleTools.ImageKey] is JsonValue data && data.TryGetValue(out string? base64))
            {
                // The MIME type falls back to image/png when the result names none.
                var mime = result[McpIntroStyleTools.ImageMimeKey] is JsonValue type && type.TryGetValue(out string? mimeType) ? mimeType : "image/png";
                image = new JsonObject { ["type"] = "image", ["data"] = base64, ["mimeType"] = mime };
                result.Remove(McpIntroStyleTools.ImageKey);
                result.Remove(McpIntroStyleTools.ImageMimeKey);
            }

            // The remaining fields are returned as JSON text; IsFailure decides the isError flag.
            return ToolResult(result.ToJsonString(AutomationJson.Options), McpIntroStyleTools.IsFailure(result), image);
        }

        /// <summary>
        /// One request, one reply, over the tray's automation pipe. No tray, or a tray that hangs
        /// up, is the tool's error, never this server's end.
        /// </summary>
        private JsonObject CallTray(string name, JsonObject arguments)
        {
            // Carries the request number, session id, client name, tool name and the arguments as
            // a JsonElement.
            var request = new AutomationRequest(
                Interlocked.Increment(ref _nextRequest),
                _id,
                _client,
                name,
                JsonSerializer.SerializeToElement(arguments, AutomationJson.Options));
            AutomationResponse? response;
            try
            {
                // With CurrentUserOnly, the client connects only to a pipe server running as the
                // same user.
                using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
                // Throws TimeoutException after ConnectTimeoutMilliseconds if no server accepts.
                pipe.Connect(ConnectTimeoutMilliseconds);
                // leaveOpen stops the reader and writer from closing the pipe when they are
                // disposed; the pipe's own using closes it.
                using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
                // The request is a single line, and AutoFlush sends it before ReadLine starts
                // waiting.
                writer.WriteLine(JsonSerializer.Serialize(request, AutomationJson.Options));
                // This waits with no timeout until the tray answers, which blocks only this call's
                // task, for example during a recording.
                var reply = reader.ReadLine();
                // A null line means the tray closed the pipe without replying.
                response = reply is null ? null : JsonSerializer.Deserialize<AutomationResponse>(reply, AutomationJson.Options);
            }
            catch (TimeoutException)
            {
                return ToolResult("GaldaVio Pro is not running. Start it (it lives in the notification area) and try again.", isError: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                return ToolResult("GaldaVio Pro could not be reached: " + exception.Message, isError: true);
            }

            if (response is null)
            {
                return ToolResult("GaldaVio Pro closed the connection without answering.", isError: true);
            }

            // On success the tray's raw result JSON becomes the text, or {} if it is null. On
            // failure the text reads as the error message followed by its code in brackets.
            return response.Ok
                ? ToolResult(response.Result?.GetRawText() ?? "{}", isError: false)
                : ToolResult($"{response.Error} [{response.Code}]", isError: true);
        }
    }
}
