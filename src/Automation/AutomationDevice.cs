/*
 * Turns the `device` part of an automation request into DeviceFrameSettings and describes the same
 * options back as JSON for tools. Read checks the property's form and resolves the device id
 * through Aliases and DeviceCatalog. Object forms then pass through WithOptions for the checked
 * choices (angle, colour, backdrop, buttons, zooms) and WithPlainOptions for clamped numbers,
 * flags and text. Read returns null both when no device is mentioned and on failure, so callers
 * must look at the error out value to tell them apart. An "auto" id is kept as is until ForPicture
 * settles it from the picture's width and height.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using GaldaVio.Core;

namespace GaldaVio.Automation;

/// <summary>What a device-card request says about the device: the device part of the settings.</summary>
internal static class AutomationDevice
{
    /// <summary>The picture's shape picks the model: tall is a phone, any other is the laptop.</summary>
    public const string Auto = "auto";
    /// <summary>The laptop, and what picking a device by shape falls back to.</summary>
    private const string Laptop = "laptop-16";
    /// <summary>The phone.</summary>
    private const string Phone = "phone-6-9";
    /// <summary>Narrower than this, the shape counts as tall and the phone is picked.</summary>
    private const double PhoneBelowAspect = 0.85;

    /// <summary>the chosen settings, or null when the request does not mention a device (the editor keeps its
    /// own); on nonsense, an error.</summary>
    public static DeviceFrameSettings? Read(JsonElement parameters, out string? error)
    {
        // Cleared first so every path that returns null without setting it means "no device
        // mentioned" rather than a failure.
        error = null;
        // A non-object parameters value or a missing `device` property leaves the choice to the
        // editor.
        if (parameters.ValueKind != JsonValueKind.Object || !parameters.TryGetProperty("device", out var property))
            return null;
        switch (property.ValueKind)
        {
            // An explicit JSON null is treated the same as leaving the property out.
            case JsonValueKind.Null:
                return null;
            case JsonValueKind.False:
                return DeviceFrameSettings.Off;
            // JSON `true` ends up as auto: options stays the default element, so Text finds no id
            // and requested falls back to Auto.
            case JsonValueKind.String or JsonValueKind.Object or JsonValueKind.True:
            {
                // A default JsonElement has ValueKind Undefined, which Text and the later
                // ValueKind check both treat as "no options".
                var options = property.ValueKind == JsonValueKind.Object ? property : default;
                // An object without a string `id`, like `{ "angle": "front" }`, also means auto.
                var requested = (property.ValueKind == JsonValueKind.String ? property.GetString()
                    : Text(options, "id"))?.Trim() ?? Auto;
                // A blank or all-space string, once trimmed, counts as auto too.
                if (requested.Length == 0) requested = Auto;
                if (requested.Equals("off", StringComparison.OrdinalIgnoreCase) ||
                    requested.Equals("none", StringComparison.OrdinalIgnoreCase))
                    return DeviceFrameSettings.Off;
                // Alias lookup ignores case, so "Phone" becomes the phone's id; anything else is
                // lowercased, for example "LAPTOP-16" becomes "laptop-16" and "AUTO" becomes
                // "auto".
                var id = Aliases.TryGetValue(requested, out var alias) ? alias : requested.ToLowerInvariant();
                DeviceModel? model = null;
                // With auto no model is chosen yet, so model stays null and WithOptions cannot
                // check angles or colours against one.
                if (id != Auto)
                {
                    // Catalog ids are compared ordinally with the lowercased or alias id.
                    model = DeviceCatalog.All.FirstOrDefault(item => item.Id == id);
                    if (model is null)
                    {
                        error = $"No device '{id}'. Devices: {string.Join(", ", DeviceCatalog.All.Select(item => item.Id))}, or auto.";
                        return null;
                    }
                }
                // Starting from Off copies all its other values, so fields the request leaves out
                // take Off's values.
                var settings = DeviceFrameSettings.Off with { Enabled = true, DeviceId = id };
                // Only the object form carries options; a string or `true` returns the bare
                // settings.
                return options.ValueKind == JsonValueKind.Object ? WithOptions(settings, model, options, out error) : settings;
            }
        }
        // Reached for numbers, arrays and any other JSON kind the switch does not handle.
        error = "device must be a device id from list_devices, \"auto\", \"off\", or { id, angle, colour, ... }.";
        return null;
    }

    /// <summary>what this request's device is, for a picture — "auto" is settled here by the shape.</summary>
    public static DeviceFrameSettings ForPicture(DeviceFrameSettings device, int width, int height)
    {
        // A disabled device stays off whatever its id.
        if (!device.Enabled) return DeviceFrameSettings.Off;
        if (device.DeviceId != Auto) return device.Normalize();
        // Width over height below 0.85 counts as tall: 1080×1920 gives 0.5625 and picks the phone,
        // while 850×1000 gives exactly 0.85 and picks the laptop; a zero height skips the division
        // and also picks the laptop.
        var tall = height > 0 && (double)width / height < PhoneBelowAspect;
        return (device with { DeviceId = tall ? Phone : Laptop }).Normalize();
    }

    /// <summary>The `device` property of a request: a device id, "auto" or "off", or an object.</summary>
    public static JsonObject Schema() => new()
    {
        ["description"] = "Put the picture on a device: an id from list_devices (laptop-16, phone-6-9, browser; " +
            "laptop and phone work too), \"auto\" (a tall picture on the phone, any other on the laptop) or " +
            "\"off\", or { id, angle, colour, backdrop, fill, notch, margin, glare, zoom, offsetX, offsetY, " +
            "corners, address, tabTitle, buttons, zooms, pullBack, flyInAtEnd }. It replaces the 3D card.",
        ["oneOf"] = new JsonArray(
            new JsonObject { ["type"] = "string" },
            new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["id"] = new JsonObject { ["type"] = "string" },
                    ["angle"] = new JsonObject { ["type"] = "string", ["description"] = "An angle id or name from list_devices (default: the first)." },
                    ["colour"] = new JsonObject { ["type"] = "string", ["description"] = "A colour id from list_devices; the browser's are themes (light, dark)." },
                    ["backdrop"] = new JsonObject { ["type"] = "string", ["description"] = "What surrounds the device: a backdrop id from list_devices, or #RRGGBB. Default canvas: the picture's own background (a screenshot's brand kit or presentation background, else transparent; a video's Beautify or brand kit background). none (transparent) is for screenshots; a video keeps its background for it." },
                    ["fill"] = new JsonObject { ["type"] = "boolean", ["description"] = "Fill the whole screen, cropping the picture's edges, instead of fitting it." },
                    ["notch"] = new JsonObject { ["type"] = "boolean", ["description"] = "Cut the camera into the picture, like the real device (default true)." },
                    ["margin"] = new JsonObject { ["type"] = "number", ["minimum"] = 0, ["maximum"] = 0.3, ["description"] = "Space around the device, as a fraction of the frame (default 0.06)." },
                    ["glare"] = new JsonObject { ["type"] = "number", ["minimum"] = 0, ["maximum"] = 1 },
                    ["zoom"] = new JsonObject { ["type"] = "number", ["minimum"] = 0.3, ["maximum"] = 3, ["description"] = "Free framing: the device's size against its fit (1), about the frame's centre." },
                    ["offsetX"] = new JsonObject { ["type"] = "number", ["minimum"] = -1, ["maximum"] = 1, ["description"] = "Free framing: moves the device right (positive) by this many frame widths; it may be cropped at the edge." },
                    ["offsetY"] = new JsonObject { ["type"] = "number", ["minimum"] = -1, ["maximum"] = 1, ["description"] = "Free framing: moves the device down (positive) by this many frame heights." },
                    ["corners"] = new JsonObject { ["type"] = "number", ["description"] = "Rounds the whole picture's corners, backdrop included (px)." },
                    ["address"] = new JsonObject { ["type"] = "string", ["description"] = "Browser: the address bar's text." },
                    ["tabTitle"] = new JsonObject { ["type"] = "string", ["description"] = "Browser: the tab's title." },
                    ["buttons"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("left", "right", "none"), ["description"] = "Browser: where the window buttons are." },
                    ["zooms"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("flyIn", "onScreen"), ["description"] = "Video: the camera flies to the screen for a zoom (default), or the zoom plays on the still device's screen." },
                    ["pullBack"] = new JsonObject { ["type"] = "boolean", ["description"] = "Video: start filling the frame, then pull the camera back to show the device." },
                    ["flyInAtEnd"] = new JsonObject { ["type"] = "boolean", ["description"] = "Video: fly the camera into the screen at the end, finishing on the full frame." },
                },
            }),
    };

    /// <summary>Every device with its angles and colours, and the backdrops, for list_devices.</summary>
    public static JsonObject List() => new()
    {
        ["devices"] = new JsonArray(DeviceCatalog.All.Select(model => (JsonNode?)new JsonObject
        {
            // Drawn models have no fixed screen aspect and report themes instead of colours under
            // the same kind of entry.
            ["id"] = model.Id,
            ["name"] = model.Name,
            ["screen"] = model.Drawn ? "takes the picture's shape" : $"{model.ScreenAspect.ToString("0.###", CultureInfo.InvariantCulture)} wide per 1 high",
            ["angles"] = new JsonArray(model.Angles.Select(angle => (JsonNode?)new JsonObject { ["id"] = angle.Id, ["name"] = angle.Name }).ToArray()),
            [model.Drawn ? "themes" : "colours"] = new JsonArray(model.Colours.Select(colour => (JsonNode?)new JsonObject { ["id"] = colour.Id, ["name"] = colour.Name }).ToArray()),
            ["notch"] = model.Panel?.HasCutout ?? false,
        }).ToArray()),
        ["backdrops"] = new JsonArray(DeviceBackdrops.All.Where(item => item.Id != "custom")
            .Select(item => (JsonNode?)new JsonObject { ["id"] = item.Id, ["name"] = item.Name }).ToArray()),
        ["usage"] = "Pass device to capture_screenshot, capture_sequence, record_video, run_walkthrough or " +
            "export_project: an id (laptop and phone work too), \"auto\" (a tall picture on the phone, any other on the laptop) or \"off\", or { id, angle, " +
            "colour, backdrop (an id here or #RRGGBB; none is for screenshots), fill (fill the screen, cropping " +
            "the picture's edges), notch, margin (0-0.3 of the frame), glare (0-1), zoom (0.3-3) and offsetX / " +
            "offsetY (frame widths and heights, -1 to 1) to place it freely, even cropped at an edge, corners (px), and for the browser address, tabTitle, buttons " +
            "(left, right, none) }. In a video, zooms: flyIn (the camera flies to the screen, the default) or " +
            "onScreen, and pullBack / flyInAtEnd: start on the full frame and pull back to the device, and fly " +
            "back into its screen at the end.",
    };

    /// <summary>
    /// Applies the options that can be rejected, each returning null with an error on the first bad
    /// value, then hands the result to WithPlainOptions, which cannot fail.
    /// </summary>
    private static DeviceFrameSettings? WithOptions(DeviceFrameSettings device, DeviceModel? model, JsonElement options, out string? error)
    {
        error = null;
        if (Text(options, "angle") is { } angle)
        {
            // With model null (auto), choices is null and Pick accepts the trimmed, lowercased
            // text unchecked.
            var id = Pick(model?.Angles.Select(item => (item.Id, item.Name)), angle, "angle", model, out error);
            if (id is null) return null;
            device = device with { AngleId = id };
        }
        // The first of colour, color and theme that is a string wins; the others are ignored.
        if ((Text(options, "colour") ?? Text(options, "color") ?? Text(options, "theme")) is { } colour)
        {
            var id = Pick(model?.Colours.Select(item => (item.Id, item.Name)), colour, "colour", model, out error);
            if (id is null) return null;
            device = device with { ColourId = id };
        }
        // Backdrop is only called when a backdrop string is present; earlier steps have left error
        // null on success, so a non-null error here can only come from a failed Backdrop.
        if (Text(options, "backdrop") is { } backdrop && Backdrop(device, backdrop, out error) is { } placed) device = placed; else if (error is not null) return null;
        // Enum.TryParse also accepts numeric strings, so IsDefined is needed to reject a number
        // that names no button placement.
        if (Text(options, "buttons") is { } buttons)
            if (Enum.TryParse<DeviceWindowButtons>(buttons, true, out var value) && Enum.IsDefined(value)) device = device with { Buttons = value };
            else { error = "buttons must be left, right or none."; return null; }
        if (Text(options, "zooms") is { } zooms)
        {
            // Dashes and spaces are removed and case is dropped, so "fly-in", "Fly In" and "on
            // screen" all match.
            var letters = zooms.Replace("-", "", StringComparison.Ordinal).Replace(" ", "", StringComparison.Ordinal).ToLowerInvariant();
            // "screen" is accepted as a short form of onScreen.
            if (letters is not ("flyin" or "onscreen" or "screen")) { error = "zooms must be flyIn or onScreen."; return null; }
            device = device with { Zooms = letters == "flyin" ? DeviceZoomStyle.FlyIn : DeviceZoomStyle.PlaysOnScreen };
        }
        return WithPlainOptions(device, options);
    }

    /// <summary>
    /// Options here never fail: a missing or wrongly typed value is skipped, and numbers out of
    /// range are clamped instead of rejected.
    /// </summary>
    private static DeviceFrameSettings WithPlainOptions(DeviceFrameSettings device, JsonElement options)
    {
        // Flag reads only JSON booleans, so a string "true" leaves the setting unchanged.
        if (Flag(options, "fill") is { } fill) device = device with { FillScreen = fill };
        if (Flag(options, "pullBack") is { } pullBack) device = device with { StartOnScreen = pullBack };
        if (Flag(options, "flyInAtEnd") is { } flyIn) device = device with { EndOnScreen = flyIn };
        if (Flag(options, "notch") is { } notch) device = device with { Notch = notch };
        // Margin is clamped to 0–0.3, so 0.5 becomes 0.3.
        if (Number(options, "margin") is { } margin) device = device with { Margin = Math.Clamp(margin, 0.0, 0.3) };
        if (Number(options, "glare") is { } glare) device = device with { Glare = Math.Clamp(glare, 0.0, 1.0) };
        if (Number(options, "corners") is { } corners) device = device with { FrameCorners = Math.Clamp(corners, 0.0, 1024.0) };
        // Any of zoom, offsetX or offsetY turns on FreeFraming; the ones not given keep their
        // current values.
        if (Number(options, "zoom") is { } zoom) device = device with { FreeFraming = true, Zoom = Math.Clamp(zoom, 0.3, 3.0) };
        if (Number(options, "offsetX") is { } left) device = device with { FreeFraming = true, OffsetX = Math.Clamp(left, -1.0, 1.0) };
        if (Number(options, "offsetY") is { } down) device = device with { FreeFraming = true, OffsetY = Math.Clamp(down, -1.0, 1.0) };
        // Address and tab title are stored as given, without trimming or a check of device type.
        if (Text(options, "address") is { } address) device = device with { Address = address };
        if (Text(options, "tabTitle") is { } title) device = device with { TabTitle = title };
        return device;
    }

    /// <summary>
    /// Finds a choice whose id or name matches, ignoring case, and always returns the id, so a name
    /// like "Front" gives back its id.
    /// </summary>
    private static string? Pick(IEnumerable<(string Id, string Name)>? choices, string wanted, string what, DeviceModel? model, out string? error)
    {
        error = null;
        wanted = wanted.Trim();
        if (choices is null) return wanted.ToLowerInvariant();
        // The choices are materialised once so the same list serves both the search and the error
        // message.
        var list = choices.ToList();
        var found = list.FirstOrDefault(item => item.Id.Equals(wanted, StringComparison.OrdinalIgnoreCase) ||
                                                item.Name.Equals(wanted, StringComparison.OrdinalIgnoreCase));
        // With no match FirstOrDefault gives the default tuple, whose Id is null.
        if (found.Id is not null) return found.Id;
        // model is non-null here because choices is only non-null when a model exists; "angle"
        // becomes "Angles:" followed by the ids.
        error = $"The {model!.Name} has no {what} '{wanted}'. {char.ToUpperInvariant(what[0])}{what[1..]}s: {string.Join(", ", list.Select(item => item.Id))}.";
        return null;
    }

    /// <summary>
    /// Returns the settings with the backdrop applied, or null with an error; a #RRGGBB value is
    /// stored under the "custom" id with its colour.
    /// </summary>
    private static DeviceFrameSettings? Backdrop(DeviceFrameSettings device, string backdrop, out string? error)
    {
        error = null;
        backdrop = backdrop.Trim();
        // A hex colour is tried before ids, so "#000000" never reaches the name search.
        if (ParseColour(backdrop) is { } colour) return device with { Backdrop = "custom", BackdropBgra = colour };
        // The shared alias table maps "transparent" to "none".
        var id = Aliases.TryGetValue(backdrop, out var alias) ? alias : backdrop;
        // "custom" is left out of the search so it can only be reached through a hex colour.
        var found = DeviceBackdrops.All.FirstOrDefault(item => item.Id != "custom" &&
            (item.Id.Equals(id, StringComparison.OrdinalIgnoreCase) || item.Name.Equals(id, StringComparison.OrdinalIgnoreCase)));
        if (found is not null) return device with { Backdrop = found.Id };
        error = $"No backdrop '{backdrop}'. Backdrops: " +
            $"{string.Join(", ", DeviceBackdrops.All.Where(item => item.Id != "custom").Select(item => item.Id))}, or #RRGGBB.";
        return null;
    }

    private static uint? ParseColour(string text)
    {
        // Only exactly seven characters, '#' followed by six hex digits, count as a colour.
        if (text.Length != 7 || text[0] != '#' || !uint.TryParse(text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            return null;
        // ORs 0xFF into the byte above the six hex digits: "#336699" becomes 0xFF336699.
        return 0xFF000000u | value;
    }

    /// <summary>
    /// Returns null for a missing or non-string property, so a wrongly typed option is ignored
    /// rather than reported.
    /// </summary>
    private static string? Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;

    private static bool? Flag(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var item) &&
           item.ValueKind is JsonValueKind.True or JsonValueKind.False ? item.GetBoolean() : null;

    /// <summary>
    /// Only JSON numbers that parse as finite doubles count; anything else is treated as absent.
    /// </summary>
    private static double? Number(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var item) &&
           item.ValueKind == JsonValueKind.Number && item.TryGetDouble(out var value) && double.IsFinite(value) ? value : null;

    /// <summary>Device requests sometimes use a word for the id, and the model's old names still turn up.</summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["laptop"] = Laptop,
        ["phone"] = Phone,
        ["phone-6-3"] = Phone,
        ["transparent"] = "none",
    };
}
