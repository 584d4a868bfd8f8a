using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GaldaVio.Core;

/// <summary>
/// The one way the live settings object is changed and written: changes run under one lock so a
/// save never serializes a half-applied change, and saves run one at a time so the newest state
/// is the one left on disk. A process that must not write the settings file (the MCP server)
/// turns persistence off for good.
/// </summary>
internal static class SettingsGate
{
    private static readonly object Sync = new();
    private static readonly SemaphoreSlim SaveLock = new(1, 1);
    private static readonly JsonSerializerOptions CopyOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private static volatile bool _persistenceDisabled;

    public static bool PersistenceDisabled => _persistenceDisabled;

    public static void DisablePersistence() => _persistenceDisabled = true;

    /// <summary>
    /// Applies a change to the live settings under the gate.
    /// </summary>
    public static void Mutate(AppSettings settings, Action<AppSettings> mutate)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(mutate);
        lock (Sync)
        {
            mutate(settings);
        }
    }

    /// <summary>
    /// A deep copy taken under the gate; later changes to either side do not reach the other.
    /// </summary>
    public static AppSettings Snapshot(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (Sync)
        {
            return Copy(settings);
        }
    }

    /// <summary>
    /// Writes a snapshot of the settings to the settings file (under the given paths, or the
    /// default ones). Saves are queued, never run side by side.
    /// </summary>
    public static async Task SaveAsync(AppSettings settings, AppPaths? paths = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await SaveLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var snapshot = Snapshot(settings);
            await Task.Run(() => new SettingsStore(paths ?? new AppPaths()).Save(snapshot)).ConfigureAwait(false);
        }
        finally
        {
            SaveLock.Release();
        }
    }

    /// <summary>
    /// Applies a change, normalizes the live settings, then saves them.
    /// </summary>
    public static Task UpdateAsync(AppSettings settings, Action<AppSettings> mutate, AppPaths? paths = null)
    {
        Mutate(settings, live =>
        {
            mutate(live);
            live.Normalize();
        });
        return SaveAsync(settings, paths);
    }

    /// <summary>
    /// Copies into the live settings each property whose value in changed differs from baseline,
    /// leaving the rest (which something else may have changed meanwhile) alone. With no baseline
    /// every property is copied.
    /// </summary>
    public static void MergeChanged(AppSettings live, AppSettings? baseline, AppSettings changed)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(changed);
        var source = Copy(changed);
        lock (Sync)
        {
            foreach (var property in typeof(AppSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                var value = property.GetValue(source);
                if (baseline is not null
                    && JsonSerializer.Serialize(value, property.PropertyType, CopyOptions)
                        == JsonSerializer.Serialize(property.GetValue(baseline), property.PropertyType, CopyOptions))
                {
                    continue;
                }

                property.SetValue(live, value);
            }
        }
    }

    private static AppSettings Copy(AppSettings settings) =>
        JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(settings, CopyOptions), CopyOptions)
        ?? new AppSettings();
}
