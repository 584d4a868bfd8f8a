using System.IO;

namespace GaldaVio.Windows;

/// <summary>
/// Reads compiled shader bytecode embedded in the program, found by the end of its resource name
/// so the namespace prefix does not matter.
/// </summary>
internal static class EmbeddedShader
{
    public static byte[] Load(Type owner, string suffix)
    {
        var assembly = owner.Assembly;
        var name = assembly.GetManifestResourceNames().SingleOrDefault(candidate =>
            candidate.EndsWith(suffix, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The embedded shader " + suffix + " was not found.");
        using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("The embedded shader " + suffix + " could not be opened.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
