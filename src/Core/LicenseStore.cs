using System;
using System.IO;
using System.Text.Json;

namespace GaldaVio.Core;

/// <summary>
/// Where the licence lives between launches. One small JSON file beside the settings, sealed
/// with DPAPI for the current user (<see cref="ProtectedFile"/>) — another Windows account
/// or another PC cannot decrypt it, and there is no plain text left to edit. Losing the file
/// only means the next launch asks for the key again.
/// </summary>
internal sealed class LicenseStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _path;

    public LicenseStore(AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _path = paths.LicenseFile;
    }

    /// <summary>The stored licence, or null when there is none or the file is unreadable.</summary>
    public StoredLicense? Load()
    {
        try
        {
            // A missing or unsealable file gives null from Read, so only malformed JSON inside a
            // valid seal reaches the catch.
            return Parse(ProtectedFile.Read(_path));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Reads the pre-encryption plain-text licence so it can be migrated.</summary>
    public StoredLicense? LoadLegacyPlain()
    {
        try
        {
            // Reading this file as plain text works only for a file that was never sealed; a
            // sealed one fails to parse and gives null.
            return File.Exists(_path) ? Parse(File.ReadAllText(_path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static StoredLicense? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        var license = JsonSerializer.Deserialize<StoredLicense>(json, Options);
        // A record with an empty key or activation id cannot be revalidated, so it counts as no
        // licence at all.
        return license is { Key.Length: > 0, ActivationId.Length: > 0 } ? license : null;
    }

    /// <summary>Saves the licence DPAPI-sealed.</summary>
    public void Save(StoredLicense license) =>
        ProtectedFile.Write(_path, JsonSerializer.Serialize(license, Options));

    /// <summary>Removes the stored licence so the next launch asks for the key again.</summary>
    public void Delete()
    {
        try
        {
            // File.Delete does nothing on a missing file; a locked or denied file is left in place
            // and ignored.
            File.Delete(_path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
