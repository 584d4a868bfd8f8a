/*
 * Checks what AgentClients produces for agent setup. The JSON snippet's mcpServers entry must run
 * the current process with only the MCP argument, which McpStdioServer.IsRequested recognises.
 * SaveSkillZip must replace an existing file with a zip holding one SKILL.md entry and leave no
 * .tmp file behind.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using GaldaVio.Automation;
using Xunit;

namespace GaldaVio.Tests.Automation;

public sealed class AgentSetupTests
{
    [Fact]
    public void CopySetupGivesAnMcpServersEntryThatStartsThisCopyAsTheServer()
    {
        // Each null-forgiving lookup makes a missing key fail the test with an exception instead
        // of passing silently.
        var entry = JsonNode.Parse(AgentClients.ConfigSnippet())!["mcpServers"]!["galdavio-pro"]!;
        Assert.Equal(Environment.ProcessPath, (string?)entry["command"]);
        var args = entry["args"]!.AsArray().Select(arg => (string)arg!).ToArray();
        Assert.Equal(AgentClients.McpArgument, Assert.Single(args));
        Assert.True(McpStdioServer.IsRequested(args));
    }

    [Fact]
    public void SaveSkillWritesAZipWithTheSkillInItsFolderAndReplacesAnOldOne()
    {
        var folder = Directory.CreateTempSubdirectory("galdavio-skill-");
        try
        {
            var path = Path.Combine(folder.FullName, "galdavio-pro-skill.zip");
            // A file already at the target path checks that saving overwrites it rather than
            // failing.
            File.WriteAllText(path, "an older file");
            AgentClients.SaveSkillZip(path);

            using var zip = ZipFile.OpenRead(path);
            var skill = Assert.Single(zip.Entries);
            Assert.Equal("galdavio-pro/SKILL.md", skill.FullName);
            using var reader = new StreamReader(skill.Open());
            var text = reader.ReadToEnd();
            // Line endings are normalised, so the front-matter check holds whichever newline the
            // file was written with.
            Assert.StartsWith("---\nname: galdavio-pro\n", text.Replace("\r\n", "\n"));
            Assert.Contains("capture_screenshot", text);
            Assert.Empty(Directory.GetFiles(folder.FullName, "*.tmp"));
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }
}
