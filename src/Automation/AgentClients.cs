using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GaldaVio.Automation;

/// <summary>
/// Registers GaldaVio Pro's MCP server with the agent apps on this PC, each in its own
/// configuration file under the user's profile: Claude Desktop's claude_desktop_config.json,
/// Claude Code's .claude.json and Codex's config.toml. Where the app reads skills from disk
/// (Claude Code, Codex) the GaldaVio skill is put beside it; for the others it is saved as a zip
/// to upload.
/// </summary>
internal static class AgentClients
{
    /// <summary>The argument the setup writes for the app to start GaldaVio Pro as its MCP server with.</summary>
    public const string McpArgument = "--mcp";

    private const string ServerName = "galdavio-pro";
    private const string SkillFolderName = "galdavio-pro";

    private const string Skill = """
        ---
        name: galdavio-pro
        description: Take finished screenshots and record demo videos of Windows apps with GaldaVio Pro - annotated, redacted, branded captures, shot lists, help-desk walkthroughs and intro titles.
        ---

        # GaldaVio Pro

        GaldaVio Pro runs in the Windows notification area and answers through its MCP tools. The
        user is asked the first time a session reads the screen, and again before anything moves
        the mouse; respect a refusal and don't retry at once.

        ## Screenshots
        1. `list_windows` to pick a window (pass its `handle`), or give an area (`x`, `y`, `width`,
           `height` in desktop pixels) or a `displayIndex`.
        2. `find` or `describe_screen` to see what is on it before you point at anything.
        3. `capture_screenshot` with `annotations` that name elements by their text (`query`):
           arrow, box, highlight, blur, counter, caption. Sensitive text is redacted unless
           `redact` is "off". `crop` trims to what matters; `brandKit` and `device` come from
           `catalog`.

        ## Shot lists
        `capture_sequence` takes many captures into one folder with a manifest.json; with
        `background: true`, poll `sequence_status` and stop with `cancel_sequence`.
        `resume_sequence` continues a run and `recapture_step` redoes one step.

        ## Demo videos
        `record_video` runs steps (move, click, doubleClick, rightClick, drag, type, key, scroll,
        wait) against targets found by their text while it records, with zooms, sketches and
        captions booked on the steps, and exports MP4, GIF or WebM with an editable project
        beside it. Saved walkthroughs (`list_walkthroughs`) replay with `run_walkthrough`, which
        also writes a help article.

        ## Intros
        Read `get_intro_style_guide`, preview with `preview_intro_style`, judge timing with
        `render_intro_video`, then `save_intro_style` and put it on a take (`intro`) or a project
        (`set_project_intro`, `export_project`).
        """;

    /// <summary>What this PC has of the app: installed, linked to this copy or another, and the skill.</summary>
    public static AgentClientState Inspect(AgentClientKind kind)
    {
        var installed = Directory.Exists(AppFolder(kind));
        var command = RegisteredCommand(kind);
        var connected = command is not null && SamePath(command, ServerCommand);
        return new AgentClientState(
            installed,
            connected,
            command is not null && !connected,
            SkillFolder(kind) is { } skill && File.Exists(Path.Combine(skill, "SKILL.md")));
    }

    /// <summary>
    /// Points the app's entry at this copy (adding it, or replacing one that names another copy)
    /// and installs the skill where the app reads skills. Returns the note shown to the user.
    /// </summary>
    public static string Connect(AgentClientKind kind)
    {
        if (!Directory.Exists(AppFolder(kind)))
        {
            throw new AgentClientException(Label(kind) + " was not found on this PC.");
        }

        if (kind == AgentClientKind.Codex)
        {
            WriteToml(kind, add: true);
        }
        else
        {
            WriteJson(kind, add: true);
        }

        if (SkillFolder(kind) is { } skill)
        {
            Directory.CreateDirectory(skill);
            File.WriteAllText(Path.Combine(skill, "SKILL.md"), Skill, new UTF8Encoding(false));
            return "Connected, with the GaldaVio skill. Restart " + Label(kind) + " to load it.";
        }

        return "Connected. Restart " + Label(kind) + " to load it.";
    }

    /// <summary>Takes GaldaVio Pro's entry and skill out of the app again, whichever copy the entry named.</summary>
    public static string Remove(AgentClientKind kind)
    {
        if (kind == AgentClientKind.Codex)
        {
            WriteToml(kind, add: false);
        }
        else
        {
            WriteJson(kind, add: false);
        }

        if (SkillFolder(kind) is { } skill && Directory.Exists(skill))
        {
            Directory.Delete(skill, recursive: true);
        }

        return "Removed from " + Label(kind) + ".";
    }

    /// <summary>The mcpServers entry any MCP app accepts, for pasting by hand.</summary>
    public static string ConfigSnippet() =>
        new JsonObject { ["mcpServers"] = new JsonObject { [ServerName] = Entry() } }
            .ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    /// <summary>The skill as a zip for apps that take skills as an upload.</summary>
    public static void SaveSkillZip(string path)
    {
        var temporary = path + ".tmp";
        using (var zip = ZipFile.Open(temporary, ZipArchiveMode.Create))
        {
            var entry = zip.CreateEntry(SkillFolderName + "/SKILL.md");
            using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
            writer.Write(Skill);
        }

        File.Move(temporary, path, overwrite: true);
    }

    private static string ServerCommand => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "GaldaVio.exe");

    private static JsonObject Entry() => new()
    {
        ["command"] = ServerCommand,
        ["args"] = new JsonArray(McpArgument),
    };

    private static string Label(AgentClientKind kind) => kind switch
    {
        AgentClientKind.ClaudeDesktop => "Claude",
        AgentClientKind.ClaudeCode => "Claude Code",
        _ => "Codex",
    };

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>The folder whose presence says the app is installed for this user.</summary>
    private static string AppFolder(AgentClientKind kind) => kind switch
    {
        AgentClientKind.ClaudeDesktop => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude"),
        AgentClientKind.ClaudeCode => Path.Combine(Home, ".claude"),
        _ => Path.Combine(Home, ".codex"),
    };

    private static string ConfigFile(AgentClientKind kind) => kind switch
    {
        AgentClientKind.ClaudeDesktop => Path.Combine(AppFolder(kind), "claude_desktop_config.json"),
        AgentClientKind.ClaudeCode => Path.Combine(Home, ".claude.json"),
        _ => Path.Combine(AppFolder(kind), "config.toml"),
    };

    /// <summary>Claude Desktop takes skills only as an upload, so it has no folder.</summary>
    private static string? SkillFolder(AgentClientKind kind) =>
        kind == AgentClientKind.ClaudeDesktop ? null : Path.Combine(AppFolder(kind), "skills", SkillFolderName);

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>The command the app's GaldaVio Pro entry starts, or null when it has none.</summary>
    private static string? RegisteredCommand(AgentClientKind kind)
    {
        var file = ConfigFile(kind);
        if (!File.Exists(file))
        {
            return null;
        }

        if (kind == AgentClientKind.Codex)
        {
            var lines = File.ReadAllLines(file);
            var (start, end) = FindTomlSection(lines);
            return start < 0 ? null : lines[start..end]
                .Select(line => line.Trim())
                .Where(line => line.StartsWith("command", StringComparison.Ordinal) && line.Contains('='))
                .Select(line => UnquoteToml(line[(line.IndexOf('=') + 1)..].Trim()))
                .FirstOrDefault();
        }

        return ReadJson(file)?["mcpServers"]?[ServerName]?["command"] is JsonValue command && command.TryGetValue(out string? text) ? text : null;
    }

    private static JsonObject? ReadJson(string file)
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(file)) as JsonObject;
        }
        catch (JsonException)
        {
            throw new AgentClientException(Path.GetFileName(file) + " is not valid JSON, so it was left alone. Fix it, or paste the setup by hand.");
        }
    }

    private static void WriteJson(AgentClientKind kind, bool add)
    {
        var file = ConfigFile(kind);
        var config = File.Exists(file) ? ReadJson(file) ?? new JsonObject() : new JsonObject();
        if (config["mcpServers"] is not JsonObject servers)
        {
            if (!add)
            {
                return;
            }

            servers = new JsonObject();
            config["mcpServers"] = servers;
        }

        if (add)
        {
            servers[ServerName] = Entry();
        }
        else if (!servers.Remove(ServerName))
        {
            return;
        }

        Replace(file, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static void WriteToml(AgentClientKind kind, bool add)
    {
        var file = ConfigFile(kind);
        var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : [];
        var (start, end) = FindTomlSection(lines.ToArray());
        if (start >= 0)
        {
            lines.RemoveRange(start, end - start);
        }
        else if (!add)
        {
            return;
        }

        if (add)
        {
            if (lines.Count > 0 && lines[^1].Trim().Length > 0)
            {
                lines.Add(string.Empty);
            }

            lines.Add($"[mcp_servers.{ServerName}]");
            lines.Add($"command = {QuoteToml(ServerCommand)}");
            lines.Add($"args = [{QuoteToml(McpArgument)}]");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        Replace(file, string.Join(Environment.NewLine, lines) + Environment.NewLine);
    }

    /// <summary>The lines of the [mcp_servers.galdavio-pro] table, from its header up to the next table; (-1, -1) when absent.</summary>
    private static (int Start, int End) FindTomlSection(string[] lines)
    {
        var start = Array.FindIndex(lines, line => line.Trim() is "[mcp_servers." + ServerName + "]" or "[mcp_servers.\"" + ServerName + "\"]");
        if (start < 0)
        {
            return (-1, -1);
        }

        var end = start + 1;
        while (end < lines.Length && !lines[end].TrimStart().StartsWith('['))
        {
            end++;
        }

        return (start, end);
    }

    private static string QuoteToml(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private static string UnquoteToml(string text) => text.Length >= 2 && text[0] == '\'' && text[^1] == '\''
        ? text[1..^1]
        : text.Length >= 2 && text[0] == '"' && text[^1] == '"'
            ? text[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\")
            : text;

    /// <summary>Written beside and moved over, so the app never reads half a file.</summary>
    private static void Replace(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temporary = file + ".galdavio.tmp";
        File.WriteAllText(temporary, text, new UTF8Encoding(false));
        File.Move(temporary, file, overwrite: true);
    }
}
