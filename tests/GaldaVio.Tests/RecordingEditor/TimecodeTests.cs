using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.RecordingEditor;

public class TimecodeTests
{
    [Fact]
    public void FormatsRoundedMillisecondsAndParsesTypedTimesBack()
    {
        Assert.Equal("00:01.235", RecordingTimecode.Format(12_345_678));
        Assert.Equal("00:00.000", RecordingTimecode.Format(-5));
        Assert.Equal("1:02:03.004", RecordingTimecode.Format(((62L * 60 + 3) * 1000 + 4) * 10_000));
        Assert.Equal("01:15.500", RecordingTimecode.FormatSeconds(75.5m));

        Assert.Equal(75.5m, RecordingTimecode.TryParseSeconds("75.5"));
        Assert.Equal(75.5m, RecordingTimecode.TryParseSeconds(" 1:15.5 "));
        Assert.Equal(3723.25m, RecordingTimecode.TryParseSeconds("1:02:03.25"));
        // Seconds or minutes of 60 or more after the first field, signs, and extra fields are not times.
        Assert.Null(RecordingTimecode.TryParseSeconds("1:75"));
        Assert.Null(RecordingTimecode.TryParseSeconds("-3"));
        Assert.Null(RecordingTimecode.TryParseSeconds("1:2:3:4"));
        Assert.Null(RecordingTimecode.TryParseSeconds(""));
        // The parser reads back what the formatter writes.
        Assert.Equal(75.5m, RecordingTimecode.TryParseSeconds(RecordingTimecode.FormatSeconds(75.5m)));
    }
}
