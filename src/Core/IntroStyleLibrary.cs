using System.Reflection;

namespace GaldaVio.Core;

/// <summary>
/// The built-in intro styles and the user's custom ones (see <see cref="IntroStyleVariants"/>): each
/// custom style is one file in <see cref="SavedDirectory"/>, listed after the built-ins. The host may
/// repoint <see cref="SavedDirectory"/> at startup.
/// </summary>
internal static class IntroStyleLibrary
{
    /// <summary>The fallback style id.</summary>
    public const string DefaultId = "logo-dive";

    private const string ResourcePrefix = "IntroStyles.";

    /// <summary>The built-in styles, lazily parsed from the core assembly's embedded Styles.</summary>
    public static IReadOnlyList<IntroStyle> BuiltIns => BuiltInStyles.Value;

    /// <summary>
    /// Bumped whenever a fresh read of the user's styles differs from the previous one, so callers can
    /// tell when to rebuild anything cached from them.
    /// </summary>
    public static int Version
    {
        // Reading Version has the side effect of a possible disk re-scan, and takes the same lock
        // as Saved.
        get
        {
            _ = Saved; // a fresh scan first, so a replaced file already counts
            return System.Threading.Volatile.Read(ref version);
        }
    }

    /// <summary>
    /// The user's styles, in file-name order. The directory is re-stamped (file count, latest write time,
    /// total bytes) at most every 2 seconds and re-read when the stamp changes; a read that could not
    /// parse a recently written file is not memoized, so the next check reads again.
    /// </summary>
    public static IReadOnlyList<IntroStyle> Saved
    {
        get
        {
            lock (SavedGate)
            {
                long now = Environment.TickCount64;
                // The stamp is re-read at most every 2 seconds; on the first call saved is null,
                // so the load branch below sets the stamp itself.
                if (saved is not null && now - savedCheckedAt > 2_000)
                {
                    savedCheckedAt = now;
                    var stamp = ReadSavedStamp();
                    if (stamp != savedStamp)
                    {
                        // The old list is kept so LoadSaved can fall back to each style's previous
                        // copy when its file is unreadable at this moment.
                        previousSaved = saved;
                        saved = null;
                    }
                }

                if (saved is null)
                {
                    savedCheckedAt = now;
                    // The stamp is taken before reading files, so a write landing during the load
                    // changes the stamp and triggers another read later.
                    savedStamp = ReadSavedStamp();
                    var previous = previousSaved;
                    saved = LoadSaved(previous, out bool incomplete);
                    previousSaved = null;
                    // Zeroing the stamp makes the next check, 2 seconds on, always see a
                    // difference and read again.
                    if (incomplete) savedStamp = default;
                    // The version only moves when content actually differs, so an unchanged
                    // re-read after Reload does not make callers rebuild.
                    if (previous is null || !SameStyles(previous, saved)) Interlocked.Increment(ref version);
                }

                return saved;
            }
        }
    }

    /// <summary>Where the user's styles live.</summary>
    public static string SavedDirectory { get; set; } =
        Path.Combine(AppPaths.DataRoot, "IntroStyles");

    /// <summary>Cheap stamp for <see cref="Saved"/>'s memo: file count, latest write time, and total bytes.</summary>
    private static (int Count, long Latest, long Length) ReadSavedStamp()
    {
        try
        {
            var directory = new DirectoryInfo(SavedDirectory);
            // A missing directory stamps as count −1, distinct from an empty one at count 0, so
            // creating the folder counts as a change.
            if (!directory.Exists) return (-1, 0, 0);

            int count = 0;
            long latest = 0, length = 0;
            foreach (var file in directory.EnumerateFiles("*.json"))
            {
                count++;
                latest = Math.Max(latest, file.LastWriteTimeUtc.Ticks);
                length += file.Length;
            }

            return (count, latest, length);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An I/O failure yields the all-zero stamp, the same value incomplete loads use, so
            // either way the next comparison usually differs.
            return default;
        }
    }

    /// <summary>Built-ins first (in their file order), then the user's styles.</summary>
    public static IReadOnlyList<IntroStyle> All
    {
        get
        {
            var builtIns = BuiltIns;
            var saved = Saved;
            var all = new IntroStyle[builtIns.Count + saved.Count];
            int i = 0;
            foreach (var style in builtIns) all[i++] = style;
            foreach (var style in saved) all[i++] = style;
            return all;
        }
    }

    /// <summary>Whether <paramref name="id"/> names a compiled-in style the user can't shadow or delete.</summary>
    public static bool IsBuiltIn(string id) => BuiltIns.Any(style => style.Id == id);

    /// <summary>
    /// The style for <paramref name="id"/>, or <see cref="DefaultId"/>'s built-in when it is unknown — a
    /// saved preset naming a style that has since been deleted renders with the default, never an error.
    /// </summary>
    public static IntroStyle Resolve(string id) =>
        All.FirstOrDefault(style => string.Equals(style.Id, id, StringComparison.OrdinalIgnoreCase)) ??
        BuiltIns.FirstOrDefault(style => style.Id == DefaultId) ?? BuiltIns[0];

    /// <summary>The style with this id — built-in or saved — or null.</summary>
    public static IntroStyle? Find(string id) =>
        All.FirstOrDefault(style => string.Equals(style.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Writes one style to disk and reloads. Refuses (returns a failed parse result without touching
    /// disk) when <paramref name="json"/> doesn't parse or it or one of its variants names a built-in id.
    /// The write is tmp-file-then-rename (with the PID in the tmp name, so concurrent processes can't
    /// collide on it), so a reader enumerating <see cref="Saved"/> mid-save never catches a half-written file.
    /// </summary>
    public static IntroStyleParseResult Save(string json)
    {
        var result = IntroStyle.Parse(json);
        if (result.Style is not { } style) return result;
        // Variant ids are checked too, because a variant with a built-in id would be dropped on
        // load and never show up.
        if (IsBuiltIn(style.Id) || result.Variants.Any(variant => IsBuiltIn(variant.Id)))
        {
            string clash = IsBuiltIn(style.Id) ? style.Id : result.Variants.First(variant => IsBuiltIn(variant.Id)).Id;
            return new IntroStyleParseResult(null,
                ["'" + clash + "' is a built-in style id; choose another id."], result.Warnings);
        }

        Directory.CreateDirectory(SavedDirectory);
        string path = Path.Combine(SavedDirectory, style.Id + ".json");
        // The temp name keeps the .tmp extension, so the "*.json" scans never pick it up while it
        // is being written.
        string temp = path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temp, style.Json);
        // The rename replaces an existing file of the same id, so re-saving a style overwrites it
        // in place.
        File.Move(temp, path, overwrite: true);
        Reload();
        return result;
    }

    /// <summary>Deletes a saved style by id; false for unknown or built-in ids (also reloads on true).</summary>
    public static bool Delete(string id)
    {
        // Only lowercase letters, digits and '-' are allowed, so an id cannot carry path
        // separators or ".." out of SavedDirectory.
        if (IsBuiltIn(id) || id.Any(c => c is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')))
            return false;
        string path = Path.Combine(SavedDirectory, id + ".json");
        if (!File.Exists(path)) return false;
        File.Delete(path);
        Reload();
        return true;
    }

    /// <summary>Forgets the parsed set so the next <see cref="Saved"/> read re-reads the disk.</summary>
    public static void Reload()
    {
        lock (SavedGate)
        {
            // A second Reload before any read keeps the earlier list rather than losing the
            // fallback copies.
            previousSaved = saved ?? previousSaved;
            saved = null;
        }
    }

    private static List<IntroStyle> LoadBuiltIns()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var builtIns = new List<IntroStyle>();
        foreach (string name in assembly.GetManifestResourceNames()
                                        .Where(name => name.StartsWith(ResourcePrefix, StringComparison.Ordinal))
                                        .Order())
        {
            // Resources are taken in ordinal name order, which fixes the order of BuiltIns; a
            // broken built-in throws so it cannot go missing silently.
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream);
            var builtIn = IntroStyle.Parse(reader.ReadToEnd());
            if (builtIn.Style is not { } style)
                throw new InvalidDataException("Built-in intro style " + name + " is invalid: " +
                                               string.Join(" ", builtIn.Errors));
            builtIns.Add(style);
            // Each built-in's variants follow it directly in the list.
            builtIns.AddRange(builtIn.Variants);
        }

        return builtIns;
    }

    /// <summary>
    /// One read of <see cref="SavedDirectory"/>, in file-name order. A file that can't be read or parsed
    /// contributes <paramref name="previous"/>'s copy of the style with the same id, when there was one;
    /// a read error, or such a file written in the last 10 seconds, marks the snapshot
    /// <paramref name="incomplete"/> so the caller doesn't memoize it.
    /// </summary>
    private static List<IntroStyle> LoadSaved(IReadOnlyList<IntroStyle>? previous, out bool incomplete)
    {
        incomplete = false;
        var styles = new List<IntroStyle>();
        if (!Directory.Exists(SavedDirectory)) return styles;

        foreach (string path in Directory.EnumerateFiles(SavedDirectory, "*.json").Order())
        {
            IntroStyle? style = null;
            IReadOnlyList<IntroStyle> variants = [];
            try
            {
                var parsed = IntroStyle.Parse(File.ReadAllText(path));
                style = parsed.Style;
                variants = parsed.Variants;
            }
            catch (IOException)
            {
                // Transient: the file may be mid-rename. Keep going — every other file must still load.
                incomplete = true;
            }
            catch (UnauthorizedAccessException) { }

            if (style is null)
            {
                // Parse failures are only treated as temporary for files written in the last 10
                // seconds; an older broken file is memoized.
                incomplete |= DateTime.UtcNow - SafeLastWrite(path) < TimeSpan.FromSeconds(10);
                string id = Path.GetFileNameWithoutExtension(path);
                // The fallback is matched by file name, so it only works when the file is named
                // after the style's id, as Save writes it.
                style = previous?.FirstOrDefault(old =>
                    string.Equals(old.Id, id, StringComparison.OrdinalIgnoreCase));
            }

            // Built-in ids are taken: a hand-placed file with one must not shadow the compiled-in look.
            if (style is not null && !IsBuiltIn(style.Id))
            {
                styles.Add(style);
                // A variant is skipped if any style already added in this scan has its id; the
                // first file in name order wins.
                styles.AddRange(variants.Where(variant => !IsBuiltIn(variant.Id) &&
                                                          styles.All(other => other.Id != variant.Id)));
            }
        }
        return styles;
    }

    private static DateTime SafeLastWrite(string path)
    {
        try
        {
            return File.GetLastWriteTimeUtc(path);
        }
        catch (IOException)
        {
            // An I/O error counts as "just written", which marks the snapshot incomplete and
            // retries.
            return DateTime.UtcNow;
        }
        catch (UnauthorizedAccessException)
        {
            // MinValue makes the file look old, so an access-denied file does not force endless
            // re-reads.
            return DateTime.MinValue;
        }
    }

    private static bool SameStyles(IReadOnlyList<IntroStyle> a, IReadOnlyList<IntroStyle> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
        {
            // A reference match short-circuits the common case where fallback copies were reused
            // from the previous list.
            if (ReferenceEquals(a[i], b[i])) continue;
            if (a[i].Id != b[i].Id || a[i].Json != b[i].Json) return false;
        }
        return true;
    }

    private static readonly Lazy<IReadOnlyList<IntroStyle>> BuiltInStyles = new(LoadBuiltIns);
    private static readonly object SavedGate = new();
    private static IReadOnlyList<IntroStyle>? saved;
    private static IReadOnlyList<IntroStyle>? previousSaved;
    private static (int Count, long Latest, long Length) savedStamp;
    private static long savedCheckedAt;
    private static int version;
}
