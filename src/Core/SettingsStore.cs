/*
 * Loads and saves AppSettings as indented JSON at the path given by AppPaths. Load retries a
 * blocked read and then deserializes the text. If the JSON is malformed, it keeps a timestamped
 * copy of the text and rebuilds the settings one top-level property at a time through reflection,
 * so only the entries that fail are dropped. Both load paths end in Normalize. Save calls
 * Normalize, does nothing when SettingsGate.PersistenceDisabled is set, and otherwise writes a
 * uniquely named temporary file and moves it over the settings file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace GaldaVio.Core;

internal sealed class SettingsStore
{
    /// <summary>
    /// One options instance serves saving, normal loading and the tolerant fallback, so every path
    /// reads names and enums the same way.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = CreateSerializerOptions();

    private readonly AppPaths _paths;

    public SettingsStore(AppPaths paths)
    {
        _paths = paths;
    }

    public AppSettings Load()
    {
        var json = TryReadSettingsText();
        if (json is null)
        {
            return new AppSettings();
        }

        try
        {
            // A file containing just JSON null deserializes to null and falls back to defaults.
            return (JsonSerializer.Deserialize<AppSettings>(json, SerializerOptions) ?? new AppSettings()).Normalize();
        }
        catch (JsonException)
        {
            PreserveUnreadableCopy(json);
            return ReadTolerant(json).Normalize();
        }
    }

    private string? TryReadSettingsText()
    {
        // Five attempts with 150 ms pauses wait about 600 ms in all before giving up; a file still
        // locked after that loads as defaults, just as a missing file does.
        const int maxAttempts = 5;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                return File.Exists(_paths.SettingsFile) ? File.ReadAllText(_paths.SettingsFile) : null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                if (attempt == maxAttempts - 1)
                {
                    return null;
                }

                Thread.Sleep(150);
            }
        }

        return null;
    }

    // A bad settings.json must survive for repair, not be overwritten with defaults on the next save.
    private void PreserveUnreadableCopy(string json)
    {
        try
        {
            // The stamp has one-second resolution, so two failed loads within the same second
            // write to the same name and the later one replaces the earlier.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            File.WriteAllText(_paths.SettingsFile + ".unreadable-" + stamp, json);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Preservation is best-effort; the defaults still load below.
        }
    }

    // Applies each recognisable top-level setting independently, so one malformed
    // collection entry does not discard the other settings.
    private static AppSettings ReadTolerant(string json)
    {
        var settings = new AppSettings();
        JsonDocument document;
        try
        {
            // Text that is not JSON at all yields plain defaults.
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return settings;
        }

        using (document)
        {
            // A root that is an array or a scalar has no named settings to recover.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return settings;
            }

            foreach (var entry in document.RootElement.EnumerateObject())
            {
                // Matching names without regard to case mirrors PropertyNameCaseInsensitive;
                // unknown names and read-only properties are skipped.
                var property = typeof(AppSettings).GetProperty(
                    entry.Name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                if (property is null || !property.CanWrite)
                {
                    continue;
                }

                // A property whose value cannot be recovered keeps the default from the new
                // AppSettings.
                if (TryReadValue(entry.Value, property.PropertyType, out var value))
                {
                    property.SetValue(settings, value);
                }
            }
        }

        return settings;
    }

    private static bool TryReadValue(JsonElement element, Type type, out object? value)
    {
        try
        {
            // NotSupportedException comes from a type the serializer cannot handle; it gets the
            // same dictionary fallback, which returns null for anything that is not a dictionary.
            value = JsonSerializer.Deserialize(element, type, SerializerOptions);
            return true;
        }
        catch (JsonException)
        {
            // Rebuild the collection entry by entry below; one malformed entry
            // must not take the settings it belongs to with it.
        }
        catch (NotSupportedException)
        {
        }

        value = TryReadDictionaryEntries(element, type);
        return value is not null;
    }

    private static object? TryReadDictionaryEntries(JsonElement element, Type type)
    {
        // Only an exact Dictionary<,> type read from a JSON object is rebuilt; any other type is
        // left unrecovered.
        if (element.ValueKind != JsonValueKind.Object ||
            !type.IsGenericType ||
            type.GetGenericTypeDefinition() != typeof(Dictionary<,>) ||
            Activator.CreateInstance(type) is not IDictionary dictionary)
        {
            return null;
        }

        foreach (var entry in element.EnumerateObject())
        {
            // Each pair is wrapped in its own one-entry object, with the key re-escaped and the
            // value copied raw. For Dictionary<string,int>, {"a":1,"b":"x"} keeps "a" and drops
            // "b".
            var snippet = "{" + JsonSerializer.Serialize(entry.Name) + ":" + entry.Value.GetRawText() + "}";
            try
            {
                if (JsonSerializer.Deserialize(snippet, type, SerializerOptions) is IDictionary parsed)
                {
                    foreach (DictionaryEntry addition in parsed)
                    {
                        // Assigning through the indexer lets a later duplicate key replace an
                        // earlier one instead of throwing.
                        dictionary[addition.Key] = addition.Value;
                    }
                }
            }
            catch (JsonException)
            {
                // A malformed value loses only its own entry.
            }
        }

        return dictionary;
    }

    public void Save(AppSettings settings)
    {
        // Normalize runs even when nothing is written.
        settings.Normalize();
        if (SettingsGate.PersistenceDisabled)
        {
            return;
        }

        Directory.CreateDirectory(_paths.LocalRoot);
        // A GUID in the name keeps concurrent saves from sharing a temporary file.
        var temporaryFile = _paths.SettingsFile + ".partial-" + Guid.NewGuid().ToString("N");
        try
        {
            var json = JsonSerializer.Serialize(settings, SerializerOptions);
            File.WriteAllText(temporaryFile, json);
            // Moving with overwrite replaces the settings file in one step, so a failure while
            // serializing or writing leaves the previous file intact.
            File.Move(temporaryFile, _paths.SettingsFile, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone and this does nothing; after a
            // failure it clears the leftover, while the exception still reaches the caller.
            TryDelete(temporaryFile);
        }
    }

    private static JsonSerializerOptions CreateSerializerOptions()
    {
        return new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // Removing the temporary file is best-effort.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
