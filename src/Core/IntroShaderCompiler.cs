using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace GaldaVio.Core;

/// <summary>Compiles the user's SkSL body behind the fixed prelude (time/phase/resolution uniforms
/// and a palette block), caching compiled effects by source so the layer paints per frame only.</summary>
internal static class IntroShaderCompiler
{
    public const string Prelude = """
                                  uniform float t;
                                  uniform float phase;
                                  uniform float2 resolution;
                                  uniform half4 c0;
                                  uniform half4 c1;
                                  uniform half4 c2;
                                  uniform half4 c3;
                                  """;

    public const int MaximumSourceLength = 12000;

    /// <summary>
    /// Failed compiles are cached too, so a broken body isn't recompiled every frame. There is no
    /// size bound.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (SKRuntimeEffect? Effect, string? Errors)> Cache =
        new(StringComparer.Ordinal);

    public static readonly string[] BuiltInUniforms = { "t", "phase", "resolution", "c0", "c1", "c2", "c3" };

    public static SKRuntimeEffect? Compile(string body, out string? errors)
    {
        (SKRuntimeEffect? Effect, string? Errors) result = Cache.GetOrAdd(body, source =>
        {
            // The "\n" separator adds one line to the compiled source beyond the prelude's own.
            var effect = SKRuntimeEffect.CreateShader(Prelude + "\n" + source, out string compileErrors);
            // Errors are reported in body coordinates, not the prelude-prefixed source the compiler
            // actually saw: an editor highlighting line 14 of the body must not be told "line 19".
            return (effect, effect is null ? BodyLineNumbers(compileErrors) : null);
        });
        errors = result.Errors;
        return result.Effect;
    }

    /// <summary>shaderc's "error: NN:" line numbers count the whole source including the prelude;
    /// rewrite each to (line - prelude lines), so syntax errors and uniform warnings alike land on
    /// the body line the user wrote.</summary>
    private static string? BodyLineNumbers(string? message)
    {
        if (message is null) return null;
        // Seven prelude lines plus the joining newline: a compiler "error: 9:" rewrites to "error:
        // line 2:".
        int preludeLines = Prelude.Split('\n').Length;
        return Regex.Replace(message, @"error: (\d+):", match =>
        {
            int body = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) - preludeLines;
            // Errors reported inside the prelude clamp to line 1 instead of going to zero or
            // negative.
            return "error: line " + Math.Max(1, body).ToString(CultureInfo.InvariantCulture) + ":";
        });
    }

    /// <summary>
    /// Names the shader declares beyond the prelude, which the layer must supply itself.
    /// </summary>
    public static IReadOnlyList<string> CustomUniforms(SKRuntimeEffect effect) =>
        effect.Uniforms.Where(name => !BuiltInUniforms.Contains(name, StringComparer.Ordinal)).ToArray();

    /// <summary>
    /// Probes the type by assigning a float. A uniform of another type or size throws
    /// ArgumentException, so this reports false.
    /// </summary>
    public static bool IsFloatUniform(SKRuntimeEffect effect, string name)
    {
        using var uniforms = new SKRuntimeEffectUniforms(effect);
        try
        {
            uniforms[name] = 0.0f;
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
