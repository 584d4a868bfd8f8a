/*
 * Converts an intro scene to a serializable manifest and back. From normalizes the scene and
 * copies its settings. It replaces the logo bytes with a HasLogo flag and the screen images with a
 * count, so those assets are passed to ToModel separately. Validate throws InvalidDataException
 * for identifiers, enum values, lengths, sizes and timings outside the accepted ranges. ToModel
 * checks the logo against HasLogo, rebuilds the scene with the supplied assets and normalizes it
 * again.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace GaldaVio.Core
{
    internal sealed record RecordingEditIntroManifest(
        Guid Id,
        long Duration100Nanoseconds,
        string Headline,
        string Subtitle,
        string StyleId,
        RecordingPresentationAnimation Animation,
        uint BackgroundColorBgra,
        string FontFamily,
        bool HasLogo)
    {
        /// <summary>
        /// Defaults to 100; Validate accepts 25 through 400.
        /// </summary>
        public int TextSizePercent { get; init; } = 100;
        /// <summary>
        /// The three phase durations are all zero (no custom timing) or all positive; Validate
        /// rejects any other mix.
        /// </summary>
        public long EntranceDuration100Nanoseconds { get; init; }
        public long HoldDuration100Nanoseconds { get; init; }
        public long ExitDuration100Nanoseconds { get; init; }
        public string Kicker { get; init; } = string.Empty;
        public string KeywordSelection { get; init; } = string.Empty;
        public int KeywordOccurrenceIndex { get; init; }
        public uint AccentColorBgra { get; init; }

        /// <summary>
        /// Null-valued optional fields are left out of the JSON when writing.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? BackgroundSource { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public RecordingBackground? Background { get; init; }
        /// <summary>
        /// A zero text color is omitted when writing, because zero is the default for uint.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public uint TextColorBgra { get; init; }
        /// <summary>
        /// From stores only the non-default states, false for IsEnabled and true for IsOutro, so
        /// most manifests omit both; ToModel restores true and false when absent.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? IsEnabled { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? IsOutro { get; init; }
        /// <summary>
        /// Number of screen images held outside the manifest; Validate allows 0 to 3.
        /// </summary>
        public int ScreenCount { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public byte[]? HandoffFrame { get; init; }

        public static RecordingEditIntroManifest From(RecordingIntroScene intro)
        {
            // Normalizing first makes the manifest record the scene's canonical values rather than
            // raw input.
            RecordingIntroScene normalized = intro.Normalize();
            RecordingEditIntroManifest result = new(
                normalized.Id,
                normalized.Duration100Nanoseconds,
                normalized.Headline,
                normalized.Subtitle,
                normalized.StyleId,
                normalized.Animation,
                normalized.BackgroundColorBgra,
                normalized.FontFamily,
                normalized.LogoPng is { Length: > 0 })
            {
                TextSizePercent = normalized.TextSizePercent,
                EntranceDuration100Nanoseconds = normalized.EntranceDuration100Nanoseconds,
                HoldDuration100Nanoseconds = normalized.HoldDuration100Nanoseconds,
                ExitDuration100Nanoseconds = normalized.ExitDuration100Nanoseconds,
                Kicker = normalized.Kicker,
                KeywordSelection = normalized.KeywordSelection,
                KeywordOccurrenceIndex = normalized.KeywordOccurrenceIndex,
                AccentColorBgra = normalized.AccentColorBgra,
                BackgroundSource = normalized.BackgroundSource,
                Background = normalized.BackgroundSource == "custom"
                    ? normalized.Background?.ForPersistence()
                    : null,
                TextColorBgra = normalized.TextColorBgra,
                IsEnabled = normalized.IsEnabled ? null : false,
                IsOutro = normalized.IsOutro ? true : null,
                ScreenCount = normalized.ScreenPngs?.Count ?? 0,
                HandoffFrame = normalized.HandoffFrame
            };
            return result;
        }

        public void Validate()
        {
            if (Id == Guid.Empty)
            {
                throw new InvalidDataException("Recording edit project Intro has an invalid identifier.");
            }
            // StyleId must be non-blank and at most 64 characters; Enum.IsDefined rejects numeric
            // Animation values that match no declared member.
            if (string.IsNullOrWhiteSpace(StyleId) ||
                StyleId.Length > 64 ||
                !Enum.IsDefined(Animation))
            {
                throw new InvalidDataException("Recording edit project contains an unsupported Intro enum value.");
            }
            if (TextSizePercent is < 25 or > 400)
            {
                throw new InvalidDataException("Recording edit project Intro text size is outside the supported range.");
            }
            // Negative durations count as "any" but not "complete", so they fail here. For
            // example, entrance 5_000_000, hold 0 and exit 3_000_000 gives anyTiming true and
            // completeTiming false, which throws.
            bool anyTiming = EntranceDuration100Nanoseconds != 0 ||
                HoldDuration100Nanoseconds != 0 || ExitDuration100Nanoseconds != 0;
            bool completeTiming = EntranceDuration100Nanoseconds > 0 &&
                HoldDuration100Nanoseconds > 0 && ExitDuration100Nanoseconds > 0;
            if (anyTiming && !completeTiming)
            {
                throw new InvalidDataException("Recording edit project Intro timing is incomplete.");
            }
            // In 100-nanosecond units, entrance is 0.3–7 s, hold 0.5–10 s, exit 0.2–2 s, and the
            // total is at most 15 s. For example, 70_000_000 + 100_000_000 + 20_000_000 passes
            // each single bound, but its total of 190_000_000 exceeds 150_000_000.
            if (completeTiming &&
                (EntranceDuration100Nanoseconds is < 3_000_000L or > 70_000_000L ||
                 HoldDuration100Nanoseconds is < 5_000_000L or > 100_000_000L ||
                 ExitDuration100Nanoseconds is < 2_000_000L or > 20_000_000L ||
                 EntranceDuration100Nanoseconds + HoldDuration100Nanoseconds + ExitDuration100Nanoseconds >
                     150_000_000L))
            {
                throw new InvalidDataException("Recording edit project Intro timing is outside the supported range.");
            }
            // A null Kicker or KeywordSelection does not match the length pattern and passes;
            // ToModel replaces null with an empty string.
            if (Kicker is { Length: > 96 } ||
                KeywordSelection is { Length: > 96 } ||
                KeywordOccurrenceIndex is < 0 or > 99)
            {
                throw new InvalidDataException("Recording edit project Intro authored text selection is outside the supported range.");
            }
            ValidateAdditiveFields();
        }

        private void ValidateAdditiveFields()
        {
            // BackgroundSource may be absent; if present, it is limited to 32 characters.
            if (BackgroundSource is not null &&
                BackgroundSource.Length > 32)
            {
                throw new InvalidDataException("Recording edit project Intro background source is invalid.");
            }
            if (ScreenCount is < 0 or > 3)
            {
                throw new InvalidDataException("Recording edit project Intro screen count is invalid.");
            }
            // 4 * 1024 * 1024 is 4,194,304 bytes; a null frame passes.
            if (HandoffFrame is { Length: > 4 * 1024 * 1024 })
            {
                throw new InvalidDataException("Recording edit project Intro handoff frame is too large.");
            }
            Background?.ValidatePersisted();
        }

        public RecordingIntroScene ToModel(byte[]? logo, System.Collections.Generic.IReadOnlyList<byte[]> screens)
        {
            // HasLogo true with a null or empty logo throws, as does HasLogo false with a
            // non-empty logo.
            if (HasLogo != (logo is { Length: > 0 }))
            {
                throw new InvalidDataException("Recording edit project Intro logo declaration does not match its asset.");
            }
            var scene = new RecordingIntroScene(
                Id,
                Duration100Nanoseconds,
                Headline,
                Subtitle,
                StyleId,
                Animation,
                logo,
                BackgroundColorBgra)
            {
                FontFamily = FontFamily,
                TextSizePercent = TextSizePercent,
                EntranceDuration100Nanoseconds = EntranceDuration100Nanoseconds,
                HoldDuration100Nanoseconds = HoldDuration100Nanoseconds,
                ExitDuration100Nanoseconds = ExitDuration100Nanoseconds,
                Kicker = Kicker ?? string.Empty,
                KeywordSelection = KeywordSelection ?? string.Empty,
                KeywordOccurrenceIndex = KeywordOccurrenceIndex,
                AccentColorBgra = AccentColorBgra,
                BackgroundSource = BackgroundSource,
                Background = Background?.WithDecodedImage(),
                TextColorBgra = TextColorBgra,
                IsEnabled = IsEnabled ?? true,
                IsOutro = IsOutro ?? false,
                ScreenPngs = screens.Count > 0 ? screens : null,
                HandoffFrame = HandoffFrame
            };
            // Normalizing the rebuilt scene runs loaded values through the same rules as scenes
            // passed to From.
            return scene.Normalize();
        }
    }
}
