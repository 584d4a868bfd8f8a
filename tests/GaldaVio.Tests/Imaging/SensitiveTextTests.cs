/*
 * Checks that the sensitive-text classifier judges recognised lines by their words. A card number
 * after "Card number", an address after "Server" and the value after "password:" must be matched.
 * The order number, the version string and the placeholder key must not be. Line lays words on a
 * fixed grid, so each match's boxes can be tested against its own row.
 */
using GaldaVio.Core;
using GaldaVio.Imaging.Redaction;
using Xunit;

namespace GaldaVio.Tests.Imaging;

public sealed class SensitiveTextTests
{
    [Fact]
    public void RecognizedLinesAreClassifiedByTheirContext()
    {
        string[] texts =
        [
            "Card number 4111 1111 1111 1111",
            "Order 4111111111111112",
            "Server 10.0.0.12",
            "version 10.0.0.1",
            "password: hunter2x",
            "api_key = YOUR_API_KEY",
        ];
        var lines = texts.Select((text, row) => Line(text, row)).ToArray();
        // All six lines are passed in one analysis, inside an 800 x 400 frame.
        var matches = SensitiveTextClassifier.Classify(
            new CapturedTextAnalysis("test", "en", 0, lines), new ImagePixelRect(0, 0, 800, 400), 0);

        // Only kind and matched text are compared, in the order the matches come back.
        var found = matches.Select(match => (match.Kind, match.Text)).ToArray();
        Assert.Equal(
            new[]
            {
                (SensitiveTextKind.PaymentCard, "4111 1111 1111 1111"),
                (SensitiveTextKind.IpAddress, "10.0.0.12"),
                (SensitiveTextKind.Secret, "hunter2x"),
            },
            found);
        // Every box lies on its own line.
        Assert.All(matches, match => Assert.All(match.Boxes, box => Assert.True(box.Height > 0 && box.Top % 40 < 20)));
    }

    // Words are laid out 10 px per character with one space between, each line 20 px tall and 40 px
    // below the last.
    private static CapturedTextLine Line(string text, int row)
    {
        var words = new List<CapturedTextWord>();
        var x = 0;
        foreach (var word in text.Split(' '))
        {
            // A word covers 10 pixels per character from the current x.
            words.Add(new CapturedTextWord(word, new ImagePixelRect(x, row * 40, x + word.Length * 10, row * 40 + 20)));
            // Advances past the word and one space. For "a bc", "a" covers 0 to 10, and "bc"
            // starts at 20.
            x += (word.Length + 1) * 10;
        }

        // x ends one space past the last word, so x - 10 is the right edge. For "a bc", x is 50
        // and the line ends at 40.
        return new CapturedTextLine(text, new ImagePixelRect(0, row * 40, x - 10, row * 40 + 20), words);
    }
}
