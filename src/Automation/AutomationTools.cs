/*
 * Builds the tool list that the MCP server offers an agent. It has two parts: the plain array of
 * tool names, and one JSON Schema per tool describing its arguments. McpStdioServer checks a tool
 * call's name against Names to send it to the tray, and passes its own factory to Schemas to
 * answer tools/list. Each schema is an object type whose properties are built by small helpers,
 * one per JSON type. Screen tools first merge the shared window, area and display target keys with
 * their own. The two lists hold the same eighteen names in the same order, so a tool added to one
 * must be added to the other.
 */
using System.Text.Json.Nodes;

namespace GaldaVio.Automation;

/// <summary>
/// The automation methods the running tray answers over its pipe, as the MCP server offers them
/// to an agent: the same names <see cref="AutomationService"/> dispatches, each with what it does
/// and the arguments it reads.
/// </summary>
internal static class AutomationTools
{
    /// <summary>
    /// Session.Call sends a tool to the tray only when its name is in this array. A tool that
    /// appears in Schemas but not here is still listed to the agent, yet every call to it is
    /// answered as an unknown tool with error -32602.
    /// </summary>
    public static readonly string[] Names =
    [
        "status",
        "catalog",
        "list_windows",
        "capture_screenshot",
        "describe_screen",
        "read_text",
        "find",
        "perform",
        "record_video",
        "capture_sequence",
        "resume_sequence",
        "sequence_status",
        "cancel_sequence",
        "recapture_step",
        "list_walkthroughs",
        "get_walkthrough",
        "edit_walkthrough",
        "run_walkthrough",
    ];

    /// <summary>
    /// The tool factory receives a name, a description and an input schema, and returns the listed
    /// entry; McpStdioServer's factory wraps these as name, description and inputSchema. Every call
    /// builds new JsonObjects. This matters because a JsonNode may belong to only one parent, so
    /// reusing one tree in two replies would throw.
    /// </summary>
    public static JsonObject[] Schemas(Func<string, string, JsonObject, JsonObject> tool) =>
    [
        tool("status", "GaldaVio Pro's version, the AI access mode the user chose (Ask, Trusted or Off), the default output folder, and whether this session is already allowed.", Object()),
        tool("catalog", "What a capture can be dressed in: the user's brand kits (pass brandKit by name or id), the device frames (device), and the saved walkthroughs.", Object()),
        tool("list_windows", "The visible windows: handle, title, process, bounds and content bounds in desktop pixels, display (1-based) and scale. Pass handle or title to the capture tools.", Object()),
        tool("capture_screenshot", "Captures a window (handle or title), an area (x, y, width, height in desktop pixels) or a display (displayIndex, default the primary) to a PNG, with sensitive text redacted unless redact is \"off\". annotations marks elements found by their text (query) or by a box: arrow, box, highlight, blur, counter, caption. crop trims to a query or a box; brandKit, presentation and device dress the picture; project: true also writes an editable .galdavio project; before runs perform steps first.", Capture(
            ("annotations", Array("Marks to draw: {type, query | target {query | x, y, width, height}, text, color, position, from, padding, strokeWidth, number}.")),
            ("crop", Obj("{query} or {x, y, width, height} in capture pixels, with padding.")),
            ("redact", Str("\"off\" keeps sensitive text; anything else redacts it.")),
            ("color", Str("#RRGGBB ink for the marks.")),
            ("brandKit", Str("A brand kit's name or id from catalog.")),
            ("presentation", Obj("{padding, cornerRadius, background, shadow}.")),
            ("device", AutomationDevice.Schema()),
            ("project", Bool("Also write the editable .galdavio project.")),
            ("before", Array("perform steps to run first.")),
            ("path", Str("Output path; else folder + name; else the default folder.")),
            ("folder", Str("Output folder.")),
            ("name", Str("Output file name without extension.")))),
        tool("describe_screen", "Reads the text on a window, area or display: lines and words with their bounds in capture and desktop pixels. Sensitive lines come back masked. crop narrows the read.", Capture(
            ("crop", Obj("{query} or {x, y, width, height} in capture pixels, with padding.")),
            ("language", Str("Recognition language tag, such as en-US.")))),
        tool("read_text", "The same reading as describe_screen, for an agent that wants the text of a window, area or display.", Capture(
            ("crop", Obj("{query} or {x, y, width, height} in capture pixels, with padding.")),
            ("language", Str("Recognition language tag, such as en-US.")))),
        tool("find", "Where a piece of text shows on a window, area or display, best match first, with its bounds in capture and desktop pixels and a confidence.", Required(Capture(
            ("query", Str("The text to look for.")),
            ("limit", Int("At most this many matches (1-100, default 10).")),
            ("language", Str("Recognition language tag, such as en-US."))), "query")),
        tool("perform", "Moves the mouse, clicks and types in a window or area to set up what is captured next (asks the user first). steps: {action: move | click | doubleClick | rightClick | drag | type | key | scroll | wait, target: \"text\" or {query, index, x, y, image}, to, text, keys, amount, ms}. Esc or moving the mouse stops it.", Required(Capture(
            ("steps", Array("The steps to run, in order.")),
            ("speed", Number("Pace, 0.5 to 2."))), "steps")),
        tool("record_video", "Records a scripted demo of a window, area or display while it moves the mouse, clicks and types (asks the user first), then exports MP4, GIF or WebM with zooms, sketches and captions booked on the steps. project: false drops the editable .galdavio-video kept beside the video; openEditor: false keeps the editor closed.", Required(Capture(
            ("steps", Array("The steps, as in perform, each with optional zoom, sketch, caption, afterMs.")),
            ("format", Str("mp4, gif or webm.")),
            ("codec", Str("h264 or av1 (mp4 only).")),
            ("maxSeconds", Int("Longest the take may run, 10-900 (default 180).")),
            ("speed", Number("Pace, 0.5 to 2.")),
            ("zoom", Str("auto, script or off: how the camera moves.")),
            ("look", Str("plain turns off the polish.")),
            ("cursor", Obj("{size, click, loop}.")),
            ("motionBlur", Obj("true, or {quality, shutter}.")),
            ("intro", AgentIntro.Schema(allowJson: false)),
            ("systemAudio", Bool("Record the PC's sound.")),
            ("device", AutomationDevice.Schema()),
            ("brandKit", Str("A brand kit's name or id from catalog.")),
            ("project", Bool("Keep the editable project (default true).")),
            ("openEditor", Bool("Open the finished take in the editor (default true).")),
            ("path", Str("Output path.")),
            ("folder", Str("Output folder.")),
            ("name", Str("Output file name without extension."))), "steps")),
        tool("capture_sequence", "A shot list: steps are capture_screenshot or record_video requests (or {walkthrough}) with a name, written into folder with a manifest.json. Shared keys apply to every step. More than 10 captures always ask the user. background: true returns at once; poll sequence_status.", Required(Object(
            ("steps", Array("The captures, each with a name.")),
            ("folder", Str("The run folder.")),
            ("template", Str("File name template: {n:00}, {name}, {title}, {date}.")),
            ("retries", Int("Retries per failed step, 0-5 (default 1).")),
            ("stopOnError", Bool("Stop at the first failed step.")),
            ("background", Bool("Return at once and run in the background."))), "steps", "folder")),
        tool("resume_sequence", "Continues a run from its manifest: every step that is not done runs again.", Required(Object(
            ("manifest", Str("The manifest.json path or the run folder.")),
            ("retries", Int("Retries per failed step, 0-5.")),
            ("stopOnError", Bool("Stop at the first failed step.")),
            ("background", Bool("Return at once and run in the background."))), "manifest")),
        tool("sequence_status", "How a run is going: its steps, which succeeded, failed or are pending, and the step running now. waitMs waits (up to 50 s) for the next change.", Object(
            ("runId", Str("The run's id.")),
            ("manifest", Str("The manifest.json path or the run folder, for a run from disk.")),
            ("waitMs", Int("Wait this long for a change.")))),
        tool("cancel_sequence", "Stops the run going now; the remaining steps stay pending for resume_sequence.", Object(
            ("runId", Str("The run's id.")))),
        tool("recapture_step", "Captures one step of a finished run again, optionally with changes, and rewrites the manifest.", Required(Object(
            ("manifest", Str("The manifest.json path or the run folder.")),
            ("step", Int("The step's number.")),
            ("name", Str("The step's name, when no number is given.")),
            ("changes", Obj("Top-level keys that replace the step's own."))), "manifest")),
        tool("list_walkthroughs", "The walkthroughs the user rehearsed and saved, newest first.", Object()),
        tool("get_walkthrough", "One saved walkthrough's steps and pace.", Required(Object(
            ("walkthrough", Str("Its name or path from list_walkthroughs."))), "walkthrough")),
        tool("edit_walkthrough", "Replaces a saved walkthrough's steps (click, doubleClick, rightClick, drag, type, key, scroll) or changes its speed.", Required(Object(
            ("walkthrough", Str("Its name or path from list_walkthroughs.")),
            ("steps", Array("The new steps.")),
            ("speed", Number("Pace, 0.5 to 2."))), "walkthrough")),
        tool("run_walkthrough", "Performs a saved walkthrough as a recorded take (asks the user first) once the app shows what it showed when the rehearsal began (force: true skips that check), and writes its help article beside the video.", Required(Object(
            ("walkthrough", Str("Its name or path from list_walkthroughs.")),
            ("force", Bool("Start even when the app is not back where the rehearsal began.")),
            ("article", Bool("Write the help article (default true).")),
            ("format", Str("mp4, gif or webm."))), "walkthrough")),
    ];

    /// <summary>The target every screen tool reads: a window, an area, or a display.</summary>
    private static JsonObject Capture(params (string Name, JsonNode Schema)[] properties) =>
        Object([
            ("handle", Int("A window handle from list_windows.")),
            ("title", Str("A window's exact title.")),
            ("x", Int("Area left, desktop pixels.")),
            ("y", Int("Area top, desktop pixels.")),
            ("width", Int("Area width.")),
            ("height", Int("Area height.")),
            ("displayIndex", Int("1-based display, default the primary.")),
            .. properties,
        ]);

    /// <summary>
    /// With no properties this gives an object type with an empty properties map, as status,
    /// catalog, list_windows and list_walkthroughs use. No additionalProperties key is written, so
    /// under JSON Schema extra argument keys are still allowed.
    /// </summary>
    private static JsonObject Object(params (string Name, JsonNode Schema)[] properties) => Build(properties);

    /// <summary>
    /// Adds the required list to the schema it is given and returns that same object, so it can
    /// wrap an Object or Capture call inline. For example, find requires query, and
    /// capture_sequence requires both steps and folder.
    /// </summary>
    private static JsonObject Required(JsonObject schema, params string[] names)
    {
        // Each name becomes a JSON string value. Assigning the key replaces any required list the
        // schema already had, so wrapping a schema twice keeps only the last names. The names are
        // written as given and are not checked against the properties.
        schema["required"] = new JsonArray(names.Select(name => (JsonNode)name).ToArray());
        // Returns the same instance it was given, not a copy.
        return schema;
    }

    /// <summary>
    /// Properties are written in the order given. For Capture, that means handle, title, x, y,
    /// width, height and displayIndex come first, then the tool's own keys. JsonObject adds each
    /// pair as a dictionary key, so a tool that repeated one of Capture's names would make this
    /// constructor throw ArgumentException. The cast is needed because the constructor takes pairs
    /// of string and nullable JsonNode.
    /// </summary>
    private static JsonObject Build((string Name, JsonNode Schema)[] properties) => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject(properties.Select(property => KeyValuePair.Create(property.Name, (JsonNode?)property.Schema))),
    };

    /// <summary>
    /// A JSON Schema string property with its description.
    /// </summary>
    private static JsonObject Str(string description) => new() { ["type"] = "string", ["description"] = description };

    /// <summary>
    /// JSON Schema integer, so a fractional value such as 1.5 does not validate. It is used for
    /// pixel coordinates, handles, counts and milliseconds.
    /// </summary>
    private static JsonObject Int(string description) => new() { ["type"] = "integer", ["description"] = description };

    /// <summary>
    /// JSON Schema number, which allows fractions. It is used for speed, whose stated range is 0.5
    /// to 2.
    /// </summary>
    private static JsonObject Number(string description) => new() { ["type"] = "number", ["description"] = description };

    /// <summary>
    /// JSON Schema boolean property.
    /// </summary>
    private static JsonObject Bool(string description) => new() { ["type"] = "boolean", ["description"] = description };

    /// <summary>
    /// Declares only that the value is an object, with no properties. The inner shape of crop,
    /// presentation, cursor and the rest is given only in the description text.
    /// </summary>
    private static JsonObject Obj(string description) => new() { ["type"] = "object", ["description"] = description };

    /// <summary>
    /// Every array is declared as an array of objects. Step lists, annotations and before steps
    /// must therefore be sent as objects, even where a description mentions a shorter form such as
    /// a target written as plain text.
    /// </summary>
    private static JsonObject Array(string description) => new() { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "object" }, ["description"] = description };
}
