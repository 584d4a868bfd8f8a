/*
 * Saves and loads an editing project as a ZIP container that holds a JSON manifest and optional
 * intro PNG assets, and points to a source MP4 by relative and absolute path. SaveAsync turns the
 * edit state into manifest records and validates them and the PNGs. It then writes each entry to a
 * temporary file that replaces the target only after the archive is complete. LoadAsync works in
 * reverse: archive shape and size limits, a bounded manifest read, schema migration in
 * DeserializeManifest, the same ValidateManifest used on save, an exact check of the allowed
 * entries, asset reads, and finally source lookup on disk. Default values are written as null and
 * mapped back on load, so CreateAuthoredManifest and CreateAuthoredState must change together.
 * Failures surface as exceptions, mostly InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Threading;
using SkiaSharp;

namespace GaldaVio.Core;

/// <summary>Stores editable video-project state beside its source MP4 file.</summary>
internal static class RecordingEditProjectStore
{
    public const string Extension = ".galdavio-video";
    /// <summary>
    /// Files with schema 1 through 12 load. Versions below 12 are upgraded in DeserializeManifest,
    /// and SaveAsync always writes the current version.
    /// </summary>
    private const int MinimumSupportedSchemaVersion = 1;
    private const int SchemaVersion = 12;
    // Shared ZIP decode bounds for every envelope. Ordered per-entry
    // cumulative accounting aborts before allocating past the budget.
    private const long MaximumExpandedBytes = 142_606_336L;
    /// <summary>
    /// Counts every entry. So project.json plus a logo leaves room for three intro screens, or four
    /// without a logo. ValidateDeclaredEntries then ties the exact set of names to the manifest.
    /// </summary>
    private const int MaximumEntries = 5;
    /// <summary>
    /// Applied to each authored list on its own by ValidateCollectionCount, not to their total.
    /// </summary>
    private const int MaximumAuthoredItemsPerCollection = 50_000;
    /// <summary>
    /// Checked against the serialized manifest on save and used as the read limit for project.json
    /// on load. A manifest this build writes therefore fits what it will read.
    /// </summary>
    private const long MaximumManifestBytes = 8L << 20; // 8 MiB.
    // Intro logo and intro screen PNGs are read and decoded eagerly at
    // load. Without a cap, a single huge logo would request an equally
    // huge decode-time allocation.
    private const long MaximumIntroLogoBytes = 32L << 20; // 32 MiB.
    // Intro logo decode validation caps decoded dimensions at 2048 px.
    private const int MaximumIntroLogoDimension = 2048;
    /// <summary>
    /// Mask of the low four bits. ValidateModifiers rejects any badge modifier value with a bit
    /// outside it, for example 0x10.
    /// </summary>
    private const RecordingOverlayKeyModifiers AllModifiers = (RecordingOverlayKeyModifiers)0xF;
    /// <summary>
    /// Fixed entry names. ValidateDeclaredEntries and ValidateArchive compare them
    /// case-insensitively.
    /// </summary>
    private const string ManifestEntryName = "project.json";
    private const string IntroLogoEntryName = "assets/intro-logo.png";
    // Stable-by-index so the entry name is shared by both sides; never
    // free-form so the ZipArchive entry validation can't tripwire on
    // hostile filenames smuggled through otherwise-matching count fields.
    private static string IntroScreenEntryName(int index)
        => $"assets/intro-screen-{index + 1}.png";

    /// <summary>
    /// The manifest and every PNG are built and validated before the temporary file is opened. An
    /// invalid state therefore throws without touching an existing project file, although the
    /// parent directory may already have been created.
    /// </summary>
    public static async Task SaveAsync(
        RecordingEditState state, string path, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellation.ThrowIfCancellationRequested();
        string projectPath = Path.GetFullPath(path);
        string projectDirectory = Path.GetDirectoryName(projectPath)
            ?? throw new InvalidDataException("Recording edit project path does not have a parent directory.");
        Directory.CreateDirectory(projectDirectory);
        // Throws here if the MP4 is missing, lacks the .mp4 extension, or differs in size from
        // state.Source.FileSizeBytes. A project cannot be saved against a changed source.
        RecordingEditSourceManifest source = CreateSourceManifest(state.Source, projectDirectory);
        RecordingEditAuthoredManifest authored = CreateAuthoredManifest(state);
        RecordingEditProjectManifest manifest = new(SchemaVersion, source, authored);
        // Runs the same rules LoadAsync applies after migration, so a state that would be rejected
        // on load is refused at save time.
        ValidateManifest(manifest);
        // Normalize the optional intro logo right at the write boundary so
        // an empty array is treated as "no asset" rather than an unusable
        // empty ZIP entry.
        byte[] introLogo = state.Intro?.LogoPng is { Length: > 0 } rawIntroLogo
            ? rawIntroLogo : null;
        if (introLogo is not null)
        {
            ValidateIntroLogo(introLogo);
        }
        // Unlike the logo, screens are not filtered for empty arrays, and ValidateIntroLogo throws
        // on a zero-length screen.
        IReadOnlyList<byte[]> introScreens = state.Intro?.ScreenPngs ?? Array.Empty<byte[]>();
        foreach (byte[] introScreen in introScreens)
        {
            ValidateIntroLogo(introScreen);
        }
        byte[] manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
        if (manifestBytes.Length > MaximumManifestBytes)
        {
            throw new InvalidDataException(
                "Recording edit project manifest exceeds the supported size budget.");
        }
        // A unique sibling name keeps the temporary file in the target's directory and keeps
        // concurrent saves apart. CreateNew refuses to reuse a name that already exists.
        string temporaryPath = projectPath + ".partial-" + Guid.NewGuid().ToString("N");
        try
        {
            // The inner archive is disposed first, which writes the ZIP central directory into the
            // still-open stream. leaveOpen then lets the await using flush and close the file
            // itself.
            await using (FileStream output = new(
                temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 65_536, FileOptions.Asynchronous | FileOptions.SequentialScan))
            using (ZipArchive archive = new(output, ZipArchiveMode.Create, leaveOpen: true))
            {
                // Entries are written in a fixed order: manifest, then logo, then screens numbered
                // from 1.
                await WriteEntryAsync(archive, ManifestEntryName, manifestBytes, cancellation).ConfigureAwait(false);
                if (introLogo is not null)
                {
                    await WriteEntryAsync(archive, IntroLogoEntryName, introLogo, cancellation).ConfigureAwait(false);
                }
                for (int index = 0; index < introScreens.Count; index++)
                {
                    await WriteEntryAsync(
                        archive, IntroScreenEntryName(index), introScreens[index], cancellation).ConfigureAwait(false);
                }
            }
            // Runs only after both usings have closed the file. The existing project is replaced
            // only once the new archive is complete.
            File.Move(temporaryPath, projectPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path is gone and this does nothing. After a
            // failure or cancellation it removes the partial file and swallows I/O errors, so the
            // original exception is not replaced.
            TryDelete(temporaryPath);
        }
    }

    /// <summary>
    /// The order of steps matters. Archive-wide limits come from entry headers before any entry is
    /// inflated. The manifest is migrated before ValidateManifest sees it. ValidateDeclaredEntries
    /// runs before the asset reads, so only entries the manifest names are ever opened.
    /// </summary>
    public static async Task<RecordingEditProjectDocument> LoadAsync(
        string path, CancellationToken cancellation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellation.ThrowIfCancellationRequested();
        string projectPath = Path.GetFullPath(path);
        // FileShare.Read lets other readers open the file but blocks writers while the archive is
        // open.
        await using FileStream input = new(
            projectPath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 65_536, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using ZipArchive archive = new(input, ZipArchiveMode.Read, leaveOpen: true);
        // Uses only header data: entry count, names and summed declared sizes.
        ValidateArchive(archive);
        // The 8 MiB limit is enforced on the bytes actually inflated, not just on the declared
        // length.
        byte[] manifestBytes = await ReadEntryAsync(
            archive.GetEntry(ManifestEntryName)
                ?? throw new InvalidDataException("Recording edit project is missing project.json."),
            MaximumManifestBytes, cancellation).ConfigureAwait(false);
        RecordingEditProjectManifest manifest = DeserializeManifest(manifestBytes);
        ValidateManifest(manifest);
        // Runs after ValidateManifest, so the Intro flags it reads come from a manifest that has
        // passed every authored check.
        ValidateDeclaredEntries(archive, manifest);
        byte[] introLogo = null;
        // HasLogo decides whether the logo entry is read. Its bytes are rechecked with the same
        // PNG rules used on save.
        if (manifest.Authored.Intro?.HasLogo == true)
        {
            introLogo = await ReadEntryAsync(
                archive.GetEntry(IntroLogoEntryName)
                    ?? throw new InvalidDataException("Recording edit project is missing its Intro logo asset."),
                MaximumIntroLogoBytes, cancellation).ConfigureAwait(false);
            ValidateIntroLogo(introLogo);
        }
        List<byte[]> introScreens = new();
        // Screen i is read from assets/intro-screen-(i+1).png, each capped at
        // MaximumIntroLogoBytes. For example, ScreenCount 2 reads intro-screen-1.png and
        // intro-screen-2.png.
        for (int index = 0; index < (manifest.Authored.Intro?.ScreenCount ?? 0); index++)
        {
            byte[] introScreen = await ReadEntryAsync(
                archive.GetEntry(IntroScreenEntryName(index))
                    ?? throw new InvalidDataException("Recording edit project is missing an Intro screen asset."),
                MaximumIntroLogoBytes, cancellation).ConfigureAwait(false);
            ValidateIntroLogo(introScreen);
            introScreens.Add(introScreen);
        }
        // Source lookup comes last, after the container is fully validated, because it touches the
        // file system and can throw FileNotFoundException.
        RecordingEditSourceInfo source = ResolveSource(manifest.Source, projectPath);
        RecordingEditProjectDocument.AuthoredState authored = CreateAuthoredState(
            manifest.Authored,
            introLogo,
            introScreens);
        return new RecordingEditProjectDocument(source, authored);
    }

    /// <summary>
    /// Deserializes the manifest, then upgrades older schemas step by step so the result looks like
    /// a current manifest. Each block rewrites only fields that older versions lacked or read
    /// differently. Example: a schema 7 file gets default post-processing and both cursor idle
    /// flags cleared, and every caption becomes Legacy with zero timings. Its transitions stay as
    /// saved, because 7 is above 5.
    /// </summary>
    private static RecordingEditProjectManifest DeserializeManifest(byte[] manifestBytes)
    {
        try
        {
            RecordingEditProjectManifest manifest = JsonSerializer.Deserialize<RecordingEditProjectManifest>(
                    manifestBytes, JsonOptions)
                ?? throw new InvalidDataException("Recording edit project manifest is invalid.");
            // A missing authored object is reported here because the migration steps below
            // dereference it.
            if (manifest.Authored is null)
            {
                throw new InvalidDataException("Recording edit project authored state is missing.");
            }
            // Captured from the stored manifest before any migration. The grain enum check
            // therefore applies to the stored value, even for versions whose post-processing is
            // replaced below.
            RecordingPostProcessingSettings postProcessing = manifest.Authored.PostProcessing;
            if (postProcessing is not null
                && !Enum.IsDefined(postProcessing.GrainProfile))
            {
                throw new InvalidDataException(
                    "This recording grain profile is unsupported.");
            }
            // Versions up to 10 discard whatever post-processing they stored and take the
            // defaults. This also fills a missing value, so the null check in
            // ValidateAuthoredManifest passes.
            if (manifest.SchemaVersion <= 10)
            {
                manifest = manifest with
                {
                    Authored = manifest.Authored with
                    {
                        PostProcessing = RecordingPostProcessingSettings.Default,
                    },
                };
            }
            // Schema 11 keeps its stored filter settings but pins the grain profile to
            // LegacyGaussianAr. A null value is left null and is rejected later.
            if (manifest.SchemaVersion is 11 && postProcessing is not null)
            {
                manifest = manifest with
                {
                    Authored = manifest.Authored with
                    {
                        PostProcessing = postProcessing with
                        {
                            GrainProfile = RecordingGrainProfile.LegacyGaussianAr,
                        },
                    },
                };
            }
            // Both cursor flags are forced off for versions up to 9, whatever the file holds.
            if (manifest.SchemaVersion <= 9)
            {
                RecordingCursorEditSettings cursor = manifest.Authored.Cursor;
                manifest = manifest with
                {
                    Authored = manifest.Authored with
                    {
                        Cursor = cursor with { HideWhenIdle = false, StabilizeTypingCursor = false },
                    },
                };
            }
            // Captions from schema 7 and earlier become Legacy with zero enter and exit durations,
            // which is exactly what ValidateAuthoredManifest requires of Legacy captions.
            if (manifest.SchemaVersion <= 7)
            {
                manifest = manifest with
                {
                    Authored = manifest.Authored with
                    {
                        Captions = manifest.Authored.Captions.Select(
                            caption => caption with
                            {
                                Treatment = RecordingCaptionTreatment.Legacy,
                                EnterDuration100Nanoseconds = 0,
                                ExitDuration100Nanoseconds = 0,
                                AccentColorBgra = 0xFFFF8A3Du,
                            }).ToArray(),
                    },
                };
            }
            // Transitions from schema 5 and earlier get a centered focal point (0.5, 0.5) plus the
            // legacy motion profile and color mode.
            if (manifest.SchemaVersion <= 5)
            {
                manifest = manifest with
                {
                    Authored = manifest.Authored with
                    {
                        Transitions = manifest.Authored.Transitions.Select(
                            transition => transition with
                            {
                                FocalX = 0.5,
                                FocalY = 0.5,
                                MotionProfile = RecordingTransitionMotionProfile.Legacy,
                                ColorMode = RecordingTransitionColorMode.LegacyAutoWhenBlack,
                            }).ToArray(),
                    },
                };
            }
            return manifest;
        }
        catch (JsonException exception)
        {
            // JsonException covers malformed JSON, type mismatches and nesting beyond MaxDepth.
            // Other exceptions propagate unchanged.
            throw new InvalidDataException("Recording edit project manifest is invalid.", exception);
        }
    }

    /// <summary>
    /// Records the source as a full absolute path plus, when one exists, a path relative to the
    /// project directory. ResolveSource later tries the relative one first.
    /// </summary>
    private static RecordingEditSourceManifest CreateSourceManifest(
        RecordingEditSourceInfo source, string projectDirectory)
    {
        ArgumentNullException.ThrowIfNull(source);
        string sourcePath = Path.GetFullPath(source.FilePath);
        ValidateSourcePathAndIdentity(sourcePath, source.FileSizeBytes);
        // Duration and dimensions come from the state, not from the file, and must be positive.
        // ValidateSourceManifest repeats this check on load.
        if (source.Duration100Nanoseconds <= 0 || source.Width <= 0 || source.Height <= 0)
        {
            throw new InvalidDataException("Recording source metadata is invalid.");
        }
        // Stays null when the relative form is blank or rooted, or when GetRelativePath throws
        // ArgumentException. The project then relies on the absolute path alone.
        string relativePath = null;
        try
        {
            // Path.GetRelativePath returns the target unchanged when the roots differ, for example
            // on another drive. A rooted result therefore means no relative form exists.
            string candidate = Path.GetRelativePath(projectDirectory, sourcePath);
            if (!string.IsNullOrWhiteSpace(candidate) && !Path.IsPathRooted(candidate))
            {
                relativePath = candidate;
            }
        }
        catch (ArgumentException)
        {
        }
        return new RecordingEditSourceManifest(
            sourcePath,
            relativePath,
            source.FileSizeBytes,
            source.Duration100Nanoseconds,
            source.Width,
            source.Height);
    }

    /// <summary>
    /// Copies live state into the manifest record, taking snapshots of lists with ToArray so later
    /// edits do not change what is serialized. Several values are stored as null when they equal
    /// their default or are empty, and CreateAuthoredState maps each null back. A new field needs
    /// handling in both methods.
    /// </summary>
    private static RecordingEditAuthoredManifest CreateAuthoredManifest(RecordingEditState state)
    {
        var authored = new RecordingEditAuthoredManifest(
            state.Trim,
            state.MotionBlur,
            state.Audio,
            state.IncludeAudio,
            state.Canvas,
            state.OutputResolution,
            state.OutputQuality,
            state.OutputFrameRate,
            state.CameraTrack,
            state.Intro is null
                ? null
                : RecordingEditIntroManifest.From(state.Intro),
            state.VideoStyle,
            state.Captions.ToArray(),
            state.Transitions.ToArray(),
            state.RegionEffects.ToArray(),
            state.VideoClips.ToArray(),
            state.Cursor,
            state.ShortcutPresentation,
            state.ShortcutBadges.ToArray())
        {
            PostProcessing = state.PostProcessing
        };
        // A default webcam, device Off, disabled lighting and a legacy background are written as
        // null. On load they come back as Default, Off, SceneLighting.Off and Legacy.
        authored = authored with { Webcam = state.Webcam == RecordingWebcamLayer.Default
            ? null : state.Webcam };
        authored = authored with { Tilt3D = state.Tilt3D };
        authored = authored with { Device = state.Device == DeviceFrameSettings.Off
            ? null : state.Device };
        // Disabled lighting is not kept as it was: it loads back as SceneLighting.Off, so any
        // other lighting settings it held do not survive a round trip.
        authored = authored with { Lighting = state.Lighting.Enabled
            ? state.Lighting : null };
        // ForPersistence is applied only to non-legacy backgrounds. Load pairs it with
        // WithDecodedImage.
        authored = authored with { Background = state.Background.IsLegacy
            ? null
            : state.Background.ForPersistence() };
        authored = authored with { Subtitles = state.Subtitles };
        authored = authored with { Redaction = state.Redaction };
        authored = authored with { OutputAspect = state.OutputAspect };
        // Empty lists are stored as null and come back as empty arrays. VideoClipOrder instead
        // keeps null apart from empty, because HasTouchingNextClip treats a null order
        // differently.
        authored = authored with { HandledZoomSuggestions = state.HandledZoomSuggestions.Count > 0
            ? state.HandledZoomSuggestions.ToArray() : null };
        authored = authored with { RippleCuts = state.RippleCuts.Count > 0 ? state.RippleCuts.ToArray() : null };
        authored = authored with { VideoClipOrder = state.VideoClipOrder?.ToArray() };
        return authored;
    }

    /// <summary>
    /// The inverse of CreateAuthoredManifest. Nullable manifest fields fall back to their defaults,
    /// and webcam, device and lighting pass through Normalize. Intro PNG bytes read from the
    /// archive are joined back to the intro model here.
    /// </summary>
    private static RecordingEditProjectDocument.AuthoredState CreateAuthoredState(
        RecordingEditAuthoredManifest authored,
        byte[] introLogo,
        IReadOnlyList<byte[]> introScreens)
    {
        return new RecordingEditProjectDocument.AuthoredState(
            authored.Trim,
            authored.MotionBlur,
            authored.Audio,
            authored.IncludeAudio,
            authored.Canvas,
            authored.OutputResolution,
            authored.OutputQuality,
            authored.OutputFrameRate,
            authored.CameraTrack,
            authored.Intro?.ToModel(introLogo, introScreens),
            authored.VideoStyle,
            authored.Captions.ToArray(),
            authored.Transitions.ToArray(),
            authored.RegionEffects.ToArray(),
            authored.VideoClips.ToArray(),
            authored.Cursor,
            authored.ShortcutPresentation,
            authored.ShortcutBadges.ToArray())
        {
            PostProcessing = authored.PostProcessing,
            Webcam = authored.Webcam?.Normalize()
                     ?? RecordingWebcamLayer.Default,
            Tilt3D = authored.Tilt3D ?? Tilt3DVideoSettings.Off,
            Device = authored.Device?.Normalize()
                     ?? DeviceFrameSettings.Off,
            Lighting = authored.Lighting?.Normalize()
                       ?? SceneLighting.Off,
            Background = authored.Background?.WithDecodedImage()
                ?? RecordingBackground.Legacy,
            Subtitles = authored.Subtitles,
            Redaction = authored.Redaction,
            OutputAspect = authored.OutputAspect,
            HandledZoomSuggestions = authored.HandledZoomSuggestions
                ?? Array.Empty<long>(),
            RippleCuts = authored.RippleCuts ?? Array.Empty<RecordingRippleCut>(),
            VideoClipOrder = authored.VideoClipOrder
        };
    }

    /// <summary>
    /// Tries the relative path, then the original absolute path, and returns the first existing
    /// file that is an MP4 of the saved byte size. If no candidate exists, the result is
    /// FileNotFoundException. If a file exists but none matches, the result is
    /// InvalidDataException, for example when only the absolute file remains and its size has
    /// changed.
    /// </summary>
    private static RecordingEditSourceInfo ResolveSource(
        RecordingEditSourceManifest source, string projectPath)
    {
        string projectDirectory = Path.GetDirectoryName(projectPath)
            ?? throw new InvalidDataException("Recording edit project path does not have a parent directory.");
        List<string> candidates = new(2);
        if (!string.IsNullOrWhiteSpace(source.RelativePath))
        {
            // Combined with the project directory and normalized, so any '..' segments resolve
            // before the root check below.
            string relativeCandidate = Path.GetFullPath(
                Path.Combine(projectDirectory, source.RelativePath));
            // A local drive path, or one on the same root as the project
            // artifact, is the relative-path authority.
            string projectRoot = Path.GetPathRoot(projectPath);
            // A relative candidate is accepted only on a local drive or on the project's own root,
            // compared case-insensitively. Anything else is recorded through
            // SafePath.RecordRejection and skipped, which leaves only the absolute path.
            if (SafePath.IsLocalDrivePath(relativeCandidate)
                || (!string.IsNullOrEmpty(projectRoot)
                    && string.Equals(
                        Path.GetPathRoot(relativeCandidate),
                        projectRoot,
                        StringComparison.OrdinalIgnoreCase)))
            {
                candidates.Add(relativeCandidate);
            }
            else
            {
                SafePath.RecordRejection(
                    "video-project-relative-source",
                    SafePath.GetRejectionReason(relativeCandidate) ?? "foreign-root");
            }
        }
        // The absolute path goes through SafePath.TryGetTrustedFullPath. When that returns false,
        // the path is not tried at all.
        if (SafePath.TryGetTrustedFullPath(
                source.OriginalAbsolutePath,
                "video-project-absolute-source",
                out string absoluteCandidate))
        {
            candidates.Add(absoluteCandidate);
        }
        bool existingSourceMismatched = false;
        // Distinct drops the absolute candidate when it names the same file as the relative one,
        // so that file is not probed twice.
        foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(candidate))
            {
                continue;
            }
            // Set for any candidate that exists. It matters only if the loop ends without a match,
            // where it turns the error into an identity mismatch.
            existingSourceMismatched = true;
            if (IsMp4(candidate)
                && new FileInfo(candidate).Length == source.FileSizeBytes)
            {
                // A sidecar named after the source plus '.galdavio-timeline' is attached only when
                // it exists. Its absence is not an error.
                string timelineCandidate = candidate + ".galdavio-timeline";
                return new RecordingEditSourceInfo(
                    candidate,
                    source.Duration100Nanoseconds,
                    source.Width,
                    source.Height,
                    source.FileSizeBytes)
                {
                    TimelinePath = File.Exists(timelineCandidate) ? timelineCandidate : null,
                };
            }
        }
        if (existingSourceMismatched)
        {
            throw new InvalidDataException(
                "Recording edit project source does not match the saved MP4 file identity.");
        }
        // Reached only when no candidate file exists at all.
        throw new FileNotFoundException(
            "Recording edit project source MP4 could not be found by its relative or original path.",
            source.OriginalAbsolutePath);
    }

    /// <summary>
    /// Shared by save and load, so both directions enforce one rule set. A version outside 1..12
    /// throws NotSupportedException, which lets callers tell a newer file from a corrupt one
    /// (InvalidDataException).
    /// </summary>
    private static void ValidateManifest(RecordingEditProjectManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (manifest.SchemaVersion < MinimumSupportedSchemaVersion
            || manifest.SchemaVersion > SchemaVersion)
        {
            throw new NotSupportedException(
                $"Recording edit project schema {manifest.SchemaVersion} is not supported by this build.");
        }
        if (manifest.Source is null || manifest.Authored is null)
        {
            throw new InvalidDataException("Recording edit project manifest is incomplete.");
        }
        ValidateSourceManifest(manifest.Source);
        ValidateAuthoredManifest(
            manifest.Authored, manifest.Source.Duration100Nanoseconds);
        // A null background skips its own validation.
        manifest.Authored.Background?.ValidatePersisted();
        RecordingSubtitlePersistence.Validate(manifest.Authored.Subtitles);
        RecordingRedactionSet redaction = manifest.Authored.Redaction;
        // Redaction is optional. When present, it needs a track list of at most 4000 entries and a
        // frame width and height each within 0..16384.
        if (redaction is not null)
        {
            if (redaction.Tracks is null
                || redaction.Tracks.Count > 4000
                || redaction.FrameWidth is < 0 or > 16384
                || redaction.FrameHeight is < 0 or > 16384)
            {
                throw new InvalidDataException(
                    "Recording edit project redaction payload is outside the supported range.");
            }
        }
    }

    /// <summary>
    /// Requires a rooted absolute path ending in .mp4 and a relative path that is blank or not
    /// rooted. Size, duration and both dimensions must be positive.
    /// </summary>
    private static void ValidateSourceManifest(RecordingEditSourceManifest source)
    {
        if (string.IsNullOrWhiteSpace(source.OriginalAbsolutePath)
            || !Path.IsPathRooted(source.OriginalAbsolutePath)
            || !IsMp4(source.OriginalAbsolutePath)
            || (!string.IsNullOrWhiteSpace(source.RelativePath) && Path.IsPathRooted(source.RelativePath))
            || source.FileSizeBytes <= 0
            || source.Duration100Nanoseconds <= 0
            || source.Width <= 0
            || source.Height <= 0)
        {
            throw new InvalidDataException("Recording edit project source metadata is invalid.");
        }
    }

    /// <summary>
    /// A null webcam, or a webcam without a LUT, passes. Any exception from Parse propagates out of
    /// the load or save.
    /// </summary>
    private static void ValidateWebcam(RecordingWebcamLayer webcam)
    {
        if (webcam?.LutCube is string lut)
        {
            // Full parse check, not just the size cap: a project can't
            // carry a malformed LUT forward.
            RecordingCubeLut.Parse(lut);
        }
    }

    /// <summary>
    /// Checks run in a dependent order: nulls before counts, counts before per-item loops, and
    /// stable IDs before transitions. ValidateTransitions builds a dictionary keyed by clip ID, and
    /// ToDictionary would throw ArgumentException on duplicate IDs.
    /// </summary>
    private static void ValidateAuthoredManifest(
        RecordingEditAuthoredManifest authored,
        long sourceDuration100Nanoseconds)
    {
        // Migration fills PostProcessing for schemas up to 10. A null here therefore comes from a
        // schema 11 or 12 manifest, or from the state passed to SaveAsync.
        if (authored.PostProcessing is null)
        {
            throw new InvalidDataException(
                "Recording filter state is missing.");
        }
        authored.PostProcessing.Validate();
        ValidateWebcam(authored.Webcam);
        // Intro, VideoStyle and VideoClipOrder are optional. Every other list and settings object
        // listed here must be present.
        if (authored.CameraTrack is null
            || authored.Captions is null
            || authored.Transitions is null
            || authored.RegionEffects is null
            || authored.VideoClips is null
            || authored.Cursor is null
            || authored.ShortcutPresentation is null
            || authored.ShortcutBadges is null)
        {
            throw new InvalidDataException("Recording edit project authored state is incomplete.");
        }
        ValidateCollectionCount(authored.CameraTrack.Keyframes, "camera keyframes");
        ValidateCollectionCount(authored.Captions, "captions");
        ValidateCollectionCount(authored.Transitions, "transitions");
        ValidateCollectionCount(authored.RegionEffects, "region effects");
        ValidateCollectionCount(authored.VideoClips, "video clips");
        ValidateCollectionCount(authored.ShortcutBadges, "shortcut badges");
        EnsureEnum(authored.Canvas.Background, "canvas background");
        EnsureEnum(authored.OutputResolution, "output resolution");
        EnsureEnum(authored.OutputQuality, "output quality");
        EnsureEnum(authored.Cursor.Style, "cursor style");
        EnsureEnum(authored.Cursor.ClickEffect, "click effect");
        EnsureEnum(authored.Cursor.Speed, "cursor motion speed");
        EnsureEnum(authored.ShortcutPresentation.Anchor, "shortcut anchor");
        foreach (RecordingCameraKeyframe keyframe in authored.CameraTrack.Keyframes)
        {
            ValidateCameraKeyframeEnums(keyframe);
        }
        if (authored.Intro is not null)
        {
            authored.Intro.Validate();
        }
        if (authored.VideoStyle is not null)
        {
            ValidateVideoStyle(authored.VideoStyle);
        }
        foreach (RecordingCaptionEdit caption in authored.Captions)
        {
            EnsureEnum(caption.Alignment, "caption alignment");
            EnsureEnum(caption.Animation, "caption animation");
            EnsureEnum(caption.Easing, "caption easing");
            EnsureEnum(caption.Treatment, "caption treatment");
            // Times are in 100 ns ticks. Legacy captions must have zero enter and exit durations.
            // Other treatments need enter in 4,000,000–6,000,000 (0.4–0.6 s) and exit in
            // 2,000,000–3,500,000 (0.2–0.35 s). AccentRule also needs a nonzero top byte in
            // AccentColorBgra, so 0x00123456 is rejected.
            if (caption.Treatment == RecordingCaptionTreatment.Legacy)
            {
                if (caption.EnterDuration100Nanoseconds != 0
                    || caption.ExitDuration100Nanoseconds != 0)
                {
                    throw new InvalidDataException(
                        "Recording edit project legacy caption contains lower-third timing.");
                }
            }
            else if (caption.EnterDuration100Nanoseconds < 4_000_000L
                     || caption.EnterDuration100Nanoseconds > 6_000_000L
                     || caption.ExitDuration100Nanoseconds < 2_000_000L
                     || caption.ExitDuration100Nanoseconds > 3_500_000L
                     || (caption.Treatment == RecordingCaptionTreatment.AccentRule
                         && ((caption.AccentColorBgra >> 24) & 0xFFu) == 0))
            {
                throw new InvalidDataException(
                    "Recording edit project lower-third caption payload is outside the supported range.");
            }
        }
        ValidateRegionEffects(authored.RegionEffects);
        foreach (RecordingShortcutBadgeEdit badge in authored.ShortcutBadges)
        {
            ValidateModifiers(badge.Modifiers);
        }
        ValidateStableIds(authored);
        ValidateVideoClips(authored.VideoClips, sourceDuration100Nanoseconds);
        ValidateTransitions(
            authored.Transitions,
            authored.VideoClips,
            authored.VideoClipOrder);
    }

    /// <summary>
    /// Each region effect needs a defined Kind. A sketch, if present, must report IsValid as true;
    /// a null sketch passes.
    /// </summary>
    private static void ValidateRegionEffects(
        IReadOnlyList<RecordingRegionEffect> effects)
    {
        foreach (RecordingRegionEffect effect in effects)
        {
            EnsureEnum(effect.Kind, "region effect kind");
            if (effect.Sketch is { IsValid: false })
            {
                throw new InvalidDataException(
                    "Recording edit project sketch payload is outside the supported range.");
            }
        }
    }

    /// <summary>
    /// IDs must be non-empty and unique within each collection. The same Guid may still appear in
    /// two different collections. An intro, if present, must have a non-empty Id.
    /// </summary>
    private static void ValidateStableIds(RecordingEditAuthoredManifest authored)
    {
        ValidateIds(authored.CameraTrack.Keyframes.Select(item => item.Id), "camera keyframes");
        ValidateIds(authored.Captions.Select(item => item.Id), "captions");
        ValidateIds(authored.Transitions.Select(item => item.Id), "transitions");
        ValidateIds(authored.RegionEffects.Select(item => item.Id), "region effects");
        ValidateIds(authored.VideoClips.Select(item => item.Id), "video clips");
        ValidateIds(authored.ShortcutBadges.Select(item => item.Id), "shortcut badges");
        if (authored.Intro is not null && authored.Intro.Id == Guid.Empty)
        {
            throw new InvalidDataException("Recording edit project Intro has an invalid identifier.");
        }
    }

    /// <summary>
    /// HashSet.Add returns false on a repeat, so the first duplicate or empty Guid throws without
    /// scanning further.
    /// </summary>
    private static void ValidateIds(IEnumerable<Guid> ids, string label)
    {
        HashSet<Guid> seen = new();
        foreach (Guid id in ids)
        {
            if (id == Guid.Empty || !seen.Add(id))
            {
                throw new InvalidDataException(
                    "Recording edit project " + label + " contain invalid or duplicate identifiers.");
            }
        }
    }

    /// <summary>
    /// Clip ranges are half-open within the source: start at least 0, end above start and at most
    /// the source duration. With a 10 s source (100,000,000 ticks), a clip ending at exactly
    /// 100,000,000 passes and one ending a tick later fails.
    /// </summary>
    private static void ValidateVideoClips(
        IReadOnlyList<RecordingVideoClip> clips,
        long sourceDuration100Nanoseconds)
    {
        foreach (RecordingVideoClip clip in clips)
        {
            if (clip.Start100Nanoseconds < 0
                || clip.End100NanosecondsExclusive <= clip.Start100Nanoseconds
                || clip.End100NanosecondsExclusive > sourceDuration100Nanoseconds)
            {
                throw new InvalidDataException("Recording edit project contains an invalid video clip range.");
            }
        }
    }

    /// <summary>
    /// Each transition needs supported settings, a non-negative duration, percentages within 0..100
    /// and a finite focal point within 0..1 on both axes. Each (boundary kind, target clip) pair
    /// may appear once. A PrimaryVideoEntrance must have no target. Every other kind must name an
    /// existing clip, and a VideoClipExit is refused where HasTouchingNextClip finds a following
    /// clip.
    /// </summary>
    private static void ValidateTransitions(
        IReadOnlyList<RecordingTransitionEdit> transitions,
        IReadOnlyList<RecordingVideoClip> clips,
        IReadOnlyList<Guid> order)
    {
        Dictionary<Guid, RecordingVideoClip> clipById = clips.ToDictionary(item => item.Id);
        HashSet<(RecordingTransitionBoundaryKind Boundary, Guid? Clip)> occupiedBoundaries = new();
        foreach (RecordingTransitionEdit transition in transitions)
        {
            if (!RecordingTransitionEdit.IsSupported(transition)
                || transition.Duration100Nanoseconds < 0
                || transition.FeatherPercent is < 0 or > 100
                || transition.IntensityPercent is < 0 or > 100
                || !double.IsFinite(transition.FocalX)
                || transition.FocalX is < 0 or > 1
                || !double.IsFinite(transition.FocalY)
                || transition.FocalY is < 0 or > 1)
            {
                throw new InvalidDataException(
                    "Recording edit project contains an unsupported transition payload.");
            }
            // Null targets count as one value, so at most one PrimaryVideoEntrance can exist.
            if (!occupiedBoundaries.Add((transition.BoundaryKind, transition.TargetClipId)))
            {
                throw new InvalidDataException(
                    "Recording edit project contains duplicate transition boundaries.");
            }
            if (transition.BoundaryKind == RecordingTransitionBoundaryKind.PrimaryVideoEntrance)
            {
                if (transition.TargetClipId.HasValue)
                {
                    throw new InvalidDataException(
                        "Recording edit project primary transition has an invalid clip target.");
                }
            }
            else if (transition.TargetClipId is not Guid clipId
                     || clipId == Guid.Empty
                     || !clipById.TryGetValue(clipId, out RecordingVideoClip clip))
            {
                throw new InvalidDataException(
                    "Recording edit project transition references a missing video clip.");
            }
            else if (transition.BoundaryKind == RecordingTransitionBoundaryKind.VideoClipExit
                     && HasTouchingNextClip(clip, clips, order))
            {
                throw new InvalidDataException(
                    "Recording edit project contains a non-canonical touching clip exit transition.");
            }
        }
    }

    /// <summary>
    /// Identifier and names are limited to 96 or 128 characters with no control characters.
    /// TitleTreatment is limited only by blankness and 64 characters, and the preferred transition
    /// snapshot must exist.
    /// </summary>
    private static void ValidateVideoStyle(RecordingVideoStyleSnapshot style)
    {
        if (!IsValidVideoStyleText(style.DefinitionId, 96)
            || !IsValidVideoStyleText(style.DisplayName, 128)
            || !IsValidVideoStyleText(style.ContentFontFamily, 128)
            || style.PreferredTransition is null)
        {
            throw new InvalidDataException(
                "Recording edit project contains an invalid video style snapshot.");
        }
        if (string.IsNullOrWhiteSpace(style.TitleTreatment) || style.TitleTreatment.Length > 64)
        {
            throw new InvalidDataException(
                "Recording edit project video style title treatment is invalid.");
        }
        EnsureEnum(style.TitleAnimation, "video style title animation");
        EnsureEnum(style.CaptionTreatment, "video style caption treatment");
        EnsureEnum(style.CaptionAnimation, "video style caption animation");
        ValidateVideoStyleTransition(style.PreferredTransition);
    }

    /// <summary>
    /// The style's default transition duration must lie within 1,000,000–40,000,000 ticks (0.1–4
    /// s). Percentages must be within 0..100, and the focal defaults must be finite and within
    /// 0..1.
    /// </summary>
    private static void ValidateVideoStyleTransition(RecordingVideoStyleTransitionSnapshot transition)
    {
        if (!IsValidVideoStyleText(transition.RecipeId, 96)
            || !IsValidVideoStyleText(transition.RecipeName, 128)
            || !RecordingTransitionEdit.IsSupportedKind(transition.Kind)
            || transition.DefaultDuration100Nanoseconds < 1_000_000L
            || transition.DefaultDuration100Nanoseconds > 40_000_000L
            || transition.FeatherPercent is < 0 or > 100
            || transition.IntensityPercent is < 0 or > 100
            || !IsNormalizedVideoStyleCoordinate(transition.DefaultFocalX)
            || !IsNormalizedVideoStyleCoordinate(transition.DefaultFocalY))
        {
            throw new InvalidDataException(
                "Recording edit project contains an invalid video style transition snapshot.");
        }
        EnsureEnum(transition.Direction, "video style transition direction");
        EnsureEnum(transition.Easing, "video style transition easing");
        EnsureEnum(transition.ColorMode, "video style transition color mode");
        EnsureEnum(transition.MotionProfile, "video style transition motion profile");
    }

    /// <summary>
    /// char.IsControl rejects tabs, newlines and other control characters anywhere in the value.
    /// </summary>
    private static bool IsValidVideoStyleText(string value, int maximumLength) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Length <= maximumLength
        && !value.Any(char.IsControl);

    private static bool IsNormalizedVideoStyleCoordinate(double value) =>
        double.IsFinite(value)
        && value is >= 0d and <= 1d;

    /// <summary>
    /// With an explicit order, every sequenced clip except the last counts as touching its
    /// successor, whatever the timing. Without an order, a clip touches when another clip starts
    /// exactly at its exclusive end. For A = [0, 10) and B = [10, 20), an exit transition on A is
    /// rejected and one on B is allowed.
    /// </summary>
    private static bool HasTouchingNextClip(
        RecordingVideoClip clip,
        IReadOnlyList<RecordingVideoClip> clips,
        IReadOnlyList<Guid> order)
    {
        if (order is not null)
        {
            return RecordingTimelineIndex.Create(long.MaxValue, clips, order)
                .SequencedClips
                .Select(item => item.Id)
                .SkipLast(1)
                .Contains(clip.Id);
        }

        return clips.Any(candidate =>
            candidate.Id != clip.Id
            && candidate.Start100Nanoseconds == clip.End100NanosecondsExclusive);
    }

    /// <summary>
    /// A null list also produces the 'too many' message, so both cases share one error.
    /// </summary>
    private static void ValidateCollectionCount<T>(
        IReadOnlyCollection<T> items,
        string label)
    {
        if (items is null || items.Count > MaximumAuthoredItemsPerCollection)
        {
            throw new InvalidDataException(
                "Recording edit project contains too many " + label + ".");
        }
    }

    /// <summary>
    /// Optional parts, the 3D preset and the Aero Bubble settings, are checked only when present.
    /// </summary>
    private static void ValidateCameraKeyframeEnums(RecordingCameraKeyframe keyframe)
    {
        EnsureEnum(keyframe.Origin, "camera keyframe origin");
        EnsureEnum(keyframe.Easing, "camera keyframe easing");
        EnsureEnum(keyframe.Speed, "camera keyframe speed");
        EnsureEnum(keyframe.MotionSemantics, "camera keyframe motion semantics");
        EnsureEnum(keyframe.Continuity, "camera keyframe continuity");
        if (keyframe.Tilt3DPreset is Tilt3DPresetId preset)
        {
            EnsureEnum(preset, "camera keyframe 3D preset");
        }
        if (keyframe.AeroBubble is RecordingAeroBubbleSettings bubble)
        {
            EnsureEnum(bubble.Size, "Aero Bubble size");
            EnsureEnum(bubble.Shape, "Aero Bubble shape");
            EnsureEnum(bubble.Border, "Aero Bubble border");
            EnsureEnum(bubble.Shadow, "Aero Bubble shadow");
        }
    }

    /// <summary>
    /// Enum.IsDefined accepts only named members, so an out-of-range or combined numeric value from
    /// JSON fails. ValidateModifiers uses a bit mask instead, which accepts combinations.
    /// </summary>
    private static void EnsureEnum<TEnum>(TEnum value, string label)
        where TEnum : struct, Enum
    {
        if (!Enum.IsDefined(value))
        {
            throw new InvalidDataException(
                "Recording edit project contains an unsupported " + label + " value.");
        }
    }

    private static void ValidateModifiers(RecordingOverlayKeyModifiers modifiers)
    {
        if ((modifiers & ~AllModifiers) != 0)
        {
            throw new InvalidDataException("Recording edit project contains unsupported shortcut modifiers.");
        }
    }

    /// <summary>
    /// Used on save only. On load, ResolveSource does its own existence and size checks across its
    /// candidates.
    /// </summary>
    private static void ValidateSourcePathAndIdentity(
        string sourcePath, long expectedFileSizeBytes)
    {
        if (!IsMp4(sourcePath))
        {
            throw new InvalidDataException("Recording edit projects require an MP4 source.");
        }
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException(
                "Recording edit project source MP4 could not be found.", sourcePath);
        }
        FileInfo info = new(sourcePath);
        if (expectedFileSizeBytes <= 0 || info.Length != expectedFileSizeBytes)
        {
            throw new InvalidDataException(
                "Recording source MP4 no longer matches its saved file identity.");
        }
    }

    /// <summary>
    /// Extension check only and case-insensitive, so '.MP4' passes. File contents are not
    /// inspected.
    /// </summary>
    private static bool IsMp4(string path) =>
        string.Equals(Path.GetExtension(path), ".mp4", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses header data only: one to five entries, names that pass ValidateEntryName and are unique
    /// case-insensitively, and a running total of declared sizes under MaximumExpandedBytes.
    /// checked makes an overflowing sum throw OverflowException instead of wrapping below the
    /// limit.
    /// </summary>
    private static void ValidateArchive(ZipArchive archive)
    {
        if (archive.Entries.Count > MaximumEntries || archive.Entries.Count == 0)
        {
            throw new InvalidDataException(
                "Recording edit project contains an invalid number of ZIP entries.");
        }
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        long expandedBytes = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            ValidateEntryName(entry.FullName);
            if (!names.Add(entry.FullName))
            {
                throw new InvalidDataException("Recording edit project contains duplicate ZIP entry names.");
            }
            expandedBytes = checked(expandedBytes + entry.Length);
            if (expandedBytes > MaximumExpandedBytes)
            {
                throw new InvalidDataException(
                    "Recording edit project exceeds the expanded-size budget.");
            }
        }
    }

    /// <summary>
    /// Builds the exact set of names the manifest implies and requires the archive to match it.
    /// ValidateArchive already rejected duplicate names, so equal counts plus membership mean equal
    /// sets. Example: HasLogo true with ScreenCount 2 expects project.json, assets/intro-logo.png,
    /// assets/intro-screen-1.png and assets/intro-screen-2.png, and any fifth entry fails.
    /// </summary>
    private static void ValidateDeclaredEntries(
        ZipArchive archive, RecordingEditProjectManifest manifest)
    {
        HashSet<string> expected = new(StringComparer.OrdinalIgnoreCase)
        {
            ManifestEntryName
        };
        if (manifest.Authored.Intro?.HasLogo == true)
        {
            expected.Add(IntroLogoEntryName);
        }
        for (int index = 0; index < (manifest.Authored.Intro?.ScreenCount ?? 0); index++)
        {
            expected.Add(IntroScreenEntryName(index));
        }
        if (archive.Entries.Count != expected.Count
            || archive.Entries.Any(entry => !expected.Contains(entry.FullName)))
        {
            throw new InvalidDataException(
                "Recording edit project contains missing or undeclared ZIP entries.");
        }
    }

    /// <summary>
    /// Rejects blank or rooted names, backslashes, and any segment that is empty, '.' or '..'. So
    /// 'a//b', '/a' and 'a/../b' all fail.
    /// </summary>
    private static void ValidateEntryName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)
            || Path.IsPathRooted(name)
            || name.Contains('\\', StringComparison.Ordinal)
            || name.Split('/').Any(part => part == ".." || part == "." || part.Length == 0))
        {
            throw new InvalidDataException("Recording edit project contains an unsafe ZIP entry path.");
        }
    }

    private static void ValidateIntroLogo(byte[] logo)
    {
        // Reject (1) inputs past the on-disk cap so a project container
        // can't carry an oversized decode-attempt PNG, (2) inputs that miss
        // the PNG signature so a mislabeled asset doesn't reach the
        // SkImage decoder, (3) inputs whose decoded dimensions exceed
        // the 2048-px ceiling.
        if (logo.Length > MaximumIntroLogoBytes || logo.Length == 0)
        {
            throw new InvalidDataException(
                "Recording edit project Intro logo is not a supported PNG asset.");
        }
        // Intro screens go through these same checks, so their error messages also mention the
        // logo.
        if (logo.Length < 8
            || logo[0] != 0x89
            || logo[1] != 0x50
            || logo[2] != 0x4E
            || logo[3] != 0x47
            || logo[4] != 0x0D
            || logo[5] != 0x0A
            || logo[6] != 0x1A
            || logo[7] != 0x0A)
        {
            throw new InvalidDataException(
                "Recording edit project Intro logo is not a supported PNG asset.");
        }
        // SKData.CreateCopy hands Skia its own buffer. FromEncodedData returns null for data it
        // cannot parse, and that null becomes InvalidDataException.
        using var data = SKData.CreateCopy(logo);
        using var image = SKImage.FromEncodedData(data)
            ?? throw new InvalidDataException(
                "Recording edit project Intro logo could not be decoded.");
        if (image.Width <= 0
            || image.Height <= 0
            || image.Width > MaximumIntroLogoDimension
            || image.Height > MaximumIntroLogoDimension)
        {
            throw new InvalidDataException(
                "Recording edit project Intro logo dimensions are invalid.");
        }
    }

    /// <summary>
    /// In Create mode ZipArchive allows only one open entry at a time. The entry stream is
    /// therefore disposed before this returns and before the next CreateEntry.
    /// </summary>
    private static async Task WriteEntryAsync(
        ZipArchive archive,
        string name,
        byte[] bytes,
        CancellationToken cancellation)
    {
        ZipArchiveEntry entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        await using Stream stream = entry.Open();
        await stream.WriteAsync(bytes, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Relies on neither the declared length nor the data alone: the header length is checked
    /// first, then the bytes actually inflated are counted in 64 KiB chunks. An entry that declares
    /// 1 KB but inflates past the 8 MiB manifest limit throws on the chunk that crosses 8,388,608
    /// bytes, before that chunk is copied.
    /// </summary>
    private static async Task<byte[]> ReadEntryAsync(
        ZipArchiveEntry entry,
        long maximumBytes,
        CancellationToken cancellation)
    {
        if (entry.Length < 0 || entry.Length > maximumBytes || entry.Length > int.MaxValue)
        {
            throw new InvalidDataException("Recording edit project entry exceeds its supported size.");
        }
        // The memory stream starts at the declared length, already known to be within the limit,
        // so a correctly sized entry needs no regrowth.
        await using Stream stream = entry.Open();
        using MemoryStream memory = new(checked((int)Math.Min(entry.Length, maximumBytes)));
        byte[] buffer = new byte[65_536];
        while (true)
        {
            int read = await stream.ReadAsync(buffer, cancellation).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            if (memory.Length + read > maximumBytes)
            {
                throw new InvalidDataException(
                    "Recording edit project entry expanded beyond its supported size.");
            }
            await memory.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
        }
        return memory.ToArray();
    }

    /// <summary>
    /// Best-effort cleanup for the finally block in SaveAsync. Only IOException and
    /// UnauthorizedAccessException are swallowed.
    /// </summary>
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
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Property names match case-insensitively on read, and output is indented. MaxDepth 64 makes
    /// deeper JSON fail with JsonException, which DeserializeManifest turns into
    /// InvalidDataException.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        MaxDepth = 64
    };
}
