using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GaldaVio.Core;

/// <summary>
/// A plain-text file sealed for the current Windows user, so a stored licence or the trial
/// record isn't an editable JSON file. DPAPI ties it to the account — and through it to
/// the machine: another PC, or another Windows account, cannot decrypt it.
///
/// This makes casual tampering impractical; it is not a defence against someone who runs
/// code as the user. The server, where the licence actually lives, is the real gate.
/// </summary>
internal static class ProtectedFile
{
    /// <summary>
    /// Mixed into the DPAPI seal and needed again to unseal it, so changing this string makes every
    /// existing file unreadable, which is then treated as no stored state.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GaldaVioPro|protected-state|v1");

    /// <summary>
    /// Writes <paramref name="text"/> sealed, via a temp file and an atomic move.
    /// </summary>
    public static void Write(string path, string text)
    {
        // The licence file's directory may not exist on first run.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy,
            DataProtectionScope.CurrentUser));
        // Readers see either the old sealed file or the new one, never a half-written file; an
        // interrupted write leaves only the .tmp behind.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// The decrypted text, or null when the file is missing, unreadable or not sealed by
    /// this user — fail closed, so corruption looks like no stored state.
    /// </summary>
    public static string? Read(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            // A file written by another user or PC, or one edited by hand, fails here with a
            // CryptographicException and reads as absent.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy,
                DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }
}
