/*
 * Builds a saved walkthrough script from a rehearsal's recorded inputs and its video. The first
 * decoded frame becomes the start picture, and its recognised text becomes the start lines. The
 * inputs are then walked in order: presses become pointer steps with a label and thumbnail, wheel
 * input becomes scroll steps, and keys become typing runs or chords. A shared typing buffer is
 * flushed before every non-typing step, so typed text keeps its place among the other steps.
 */
using System.Globalization;
using System.Text;
using GaldaVio.Core;
using GaldaVio.Imaging;
using GaldaVio.Windows;

namespace GaldaVio.Automation;

/// <summary>
/// Turns a rehearsal into a walkthrough: the presses, drags, wheel bursts and keys the user made
/// become steps, each press named by the words under it where they can be read, with a picture
/// of the spot; the window's text at the start is kept so a run can check it starts there too.
/// </summary>
internal sealed partial class AutomationService : IDisposable
{
    private const string ScriptExtension = ".galdavio-script";

    public async Task<(string? Path, WalkthroughScript? Script, string? Note)> CompileWalkthroughAsync(
        IReadOnlyList<WalkthroughInput> inputs,
        string recordingPath,
        DesktopPhysicalRect recorded,
        WindowDescriptor window,
        CancellationToken cancellation)
    {
        // Moves and releases alone can never make a step, so a rehearsal without a press, wheel or
        // key stops here before any folder is created.
        if (!inputs.Any(input => input.Kind is WalkthroughInputKind.MouseDown or WalkthroughInputKind.Key or WalkthroughInputKind.Wheel))
        {
            return (null, null, "Nothing was clicked or typed during the rehearsal, so there are no steps to keep.");
        }

        // The time has minute resolution and uses the invariant culture, so two compiles within
        // the same minute for the same app produce the same name.
        var name = $"{ArticleAppName(window.ProcessName)} walkthrough {DateTime.Now.ToString("yyyy-MM-dd HH-mm", CultureInfo.InvariantCulture)}";
        var stem = SanitizeFileName(name);
        // Image paths stay relative to WalkthroughFolder and are joined to it only when writing,
        // so the script stores them in relative form.
        var images = stem + " images";
        Directory.CreateDirectory(Path.Combine(WalkthroughFolder, images));

        var steps = new List<WalkthroughStep>();
        IReadOnlyList<string>? startLines = null;
        string? startImage = null;
        using (var decoder = MediaFoundationRecordingReader.OpenPreviewDecoder(recordingPath, recorded.Width, recorded.Height, true))
        {
            var first = ReadFrame(decoder, 0, recorded, window.Display, cancellation);
            startImage = Path.Combine(images, "start.png");
            await File.WriteAllBytesAsync(Path.Combine(WalkthroughFolder, startImage), PngEncoder.Encode(first), cancellation).ConfigureAwait(false);
            // Lines are trimmed, those under three characters are dropped, and at most 40 are
            // kept; startLines stays null when no recogniser result comes back.
            startLines = (await RecognizeAsync(first, default, cancellation).ConfigureAwait(false))?.Lines
                .Select(line => line.Text.Trim())
                .Where(line => line.Length >= 3)
                .Take(40)
                .ToArray();

            var typed = new StringBuilder();
            // Turns the typed characters gathered so far into one "type" step and empties the
            // buffer; an empty buffer adds nothing.
            void FlushTyping()
            {
                if (typed.Length > 0)
                {
                    steps.Add(new WalkthroughStep("type", Text: typed.ToString()));
                    typed.Clear();
                }
            }

            for (var index = 0; index < inputs.Count; index++)
            {
                var input = inputs[index];
                switch (input.Kind)
                {
                    case WalkthroughInputKind.MouseDown:
                    {
                        FlushTyping();
                        // PointerStep reports the index of the last input it used, so one press
                        // can take in the inputs that follow it.
                        var (step, last) = PointerStep(inputs, index, window);
                        var (label, occurrence, thumbnail, icon) = await LabelAtAsync(decoder, input, recorded, window, cancellation).ConfigureAwait(false);
                        // The step's file number is its position in the final list: with two steps
                        // already kept, this thumbnail is step-03.png.
                        var number = steps.Count + 1;
                        var thumbnailFile = Path.Combine(images, $"step-{number:00}.png");
                        await File.WriteAllBytesAsync(Path.Combine(WalkthroughFolder, thumbnailFile), PngEncoder.Encode(thumbnail), cancellation).ConfigureAwait(false);
                        string? iconFile = null;
                        if (icon is not null)
                        {
                            iconFile = Path.Combine(images, $"step-{number:00}-icon.png");
                            await File.WriteAllBytesAsync(Path.Combine(WalkthroughFolder, iconFile), PngEncoder.Encode(icon), cancellation).ConfigureAwait(false);
                        }

                        steps.Add(step with { Label = label, Index = occurrence, Thumbnail = thumbnailFile, Icon = iconFile });
                        // The loop's index++ resumes just after the inputs PointerStep consumed,
                        // so they are not read again.
                        index = last;
                        break;
                    }

                    case WalkthroughInputKind.Wheel:
                        FlushTyping();
                        // AddScroll appends its own steps and returns the last input it used,
                        // which the loop then steps past.
                        index = AddScroll(inputs, index, window, steps);
                        break;

                    case WalkthroughInputKind.Key:
                        // A key that types no character, is not a Backspace with something to take
                        // back and has no chord name is dropped without a step.
                        if (TypedCharacter(input) is { } character)
                        {
                            typed.Append(character);
                        }
                        else if (input.VirtualKey == 8 && typed.Length > 0 && !input.Ctrl && !input.Alt)
                        {
                            // A correction while typing takes the character back rather than
                            // replaying the mistake.
                            typed.Length--;
                        }
                        else if (ChordName(input) is { } chord)
                        {
                            FlushTyping();
                            steps.Add(new WalkthroughStep("key", Keys: chord));
                        }

                        break;
                }
            }

            // Typing at the very end of the rehearsal has no later step to flush it, so it is
            // flushed here.
            FlushTyping();
        }

        // This can still happen when every key was dropped or every typed character was erased by
        // Backspace.
        if (steps.Count == 0)
        {
            return (null, null, "The rehearsal's input could not be turned into steps.");
        }

        var script = new WalkthroughScript(name, window.ProcessName, window.Title, steps, 1, DateTimeOffset.Now, startLines, startImage);
        var path = Path.Combine(WalkthroughFolder, stem + ScriptExtension);
        SaveWalkthrough(script, path);
        return (path, script, null);
    }

    /// <summary>
    /// The character a plain key press types (letters, digits and space, with Shift for capitals);
    /// null for anything held with Ctrl, Alt or the Windows key, and for every other key.
    /// </summary>
    private static char? TypedCharacter(WalkthroughInput input)
    {
        if (input.Ctrl || input.Alt || input.Win)
        {
            return null;
        }

        // Virtual-key codes 65 to 90 match the capital letters' character codes, so a cast gives
        // the capital. Codes 48 to 57 match the digits, but only without Shift, so a shifted digit
        // gives no character.
        return input.VirtualKey switch
        {
            >= 65 and <= 90 => input.Shift ? (char)input.VirtualKey : char.ToLowerInvariant((char)input.VirtualKey),
            >= 48 and <= 57 when !input.Shift => (char)input.VirtualKey,
            32 => ' ',
            _ => null,
        };
    }
}
