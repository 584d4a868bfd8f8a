using GaldaVio.Core;
using Xunit;

namespace GaldaVio.Tests;

public sealed class SubtitleTests
{
    [Fact]
    public void CueIsVisibleOnItsHalfOpenSpanAndNeverHasNegativeDuration()
    {
        var cue = new RecordingSubtitleCue(Guid.NewGuid(), 1_000, 2_000, "hello");
        Assert.True(cue.IsVisibleAt(1_000));
        Assert.True(cue.IsVisibleAt(1_999));
        Assert.False(cue.IsVisibleAt(2_000));
        Assert.False(cue.IsVisibleAt(999));
        Assert.Equal(1_000, cue.Duration100Nanoseconds);
        Assert.Equal(0, (cue with { End100NanosecondsExclusive = 500 }).Duration100Nanoseconds);
    }
}
