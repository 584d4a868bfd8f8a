/*
 * Defines the messages for a JSON automation exchange. A request names a method and may carry raw
 * parameters, and a response holds either a serialized result or an error code and message. Both
 * use one shared set of serializer options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GaldaVio.Automation;

internal sealed record AutomationRequest(
    long Id,
    string Session,
    string Client,
    string Method,
    JsonElement? Params = null);

internal sealed record AutomationResponse(
    long Id,
    bool Ok,
    JsonElement? Result = null,
    string? Error = null,
    string? Code = null)
{
    /// <summary>
    /// Serializes the result with the shared options up front, so its property names come out
    /// camelCase like the envelope's.
    /// </summary>
    public static AutomationResponse Success(long id, object result) =>
        new(id, true, JsonSerializer.SerializeToElement(result, AutomationJson.Options));

    /// <summary>
    /// Result stays null here, and the shared options leave out null properties when writing, so a
    /// failure has no result field.
    /// </summary>
    public static AutomationResponse Failure(long id, string code, string error) =>
        new(id, false, null, error, code);
}

internal static class AutomationJson
{
    public const string PipeName = "GaldaVio.Pro.Agent.Automation";
    public const int MaximumLineLength = 1024 * 1024;

    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true
    };
}

internal sealed record AutomationWindowInfo(
    long Handle,
    string Title,
    string ProcessName,
    AutomationRect Bounds,
    AutomationRect ContentBounds,
    int DisplayIndex,
    double Scale,
    bool IsMaximized);

internal sealed record AutomationRect(int X, int Y, int Width, int Height);

internal sealed record AutomationCaptureResult(
    string Path,
    int Width,
    int Height,
    double Scale,
    AutomationRect CapturedBounds,
    AutomationWindowInfo? Window = null);
