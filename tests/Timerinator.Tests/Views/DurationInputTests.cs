/*
 * Checks DurationInput.TryParseSeconds and FormatSeconds. Typed text is read to seconds and
 * written back in a fixed form, and that form reads back to the same seconds. Malformed text fails
 * with 0 as the result, and the allowZero and emptyAsZero options decide whether zero or blank
 * text is accepted.
 */
using Timerinator.Views;

namespace Timerinator.Tests.Views;

public sealed class DurationInputTests
{
    /// <summary>
    /// Two parts read as hours and minutes, three as hours, minutes and seconds, and a bare number
    /// as minutes: 1:30 is 5400 s and 45 is 2700 s. The written form leaves out seconds when they
    /// are zero.
    /// </summary>
    [Theory]
    [InlineData("1:30", 5400, "01:30")]
    [InlineData("0:01:30", 90, "00:01:30")]
    [InlineData("90min", 5400, "01:30")]
    [InlineData("1h 20s", 3620, "01:00:20")]
    [InlineData("45", 2700, "00:45")]
    public void TypedDurationIsReadAndWrittenBack(string text, int seconds, string written)
    {
        Assert.True(DurationInput.TryParseSeconds(text, out var parsed));
        Assert.Equal(seconds, parsed);
        Assert.Equal(written, DurationInput.FormatSeconds(parsed));
        Assert.True(DurationInput.TryParseSeconds(written, out var again));
        Assert.Equal(seconds, again);
    }

    /// <summary>
    /// A minute part of 75, four parts, words, a minus sign and a space before the unit all fail.
    /// </summary>
    [Theory]
    [InlineData("1:75")]
    [InlineData("1:2:3:4")]
    [InlineData("ten")]
    [InlineData("-5")]
    [InlineData("90 min")]
    public void MalformedDurationIsRejected(string text)
    {
        Assert.False(DurationInput.TryParseSeconds(text, out var parsed));
        Assert.Equal(0, parsed);
    }

    /// <summary>
    /// SectionRow and BreakRow read their text with allowZero: false, so a row typed as "0:00"
    /// falls back to its default length (5 minutes, 15 for a break) instead of lasting nothing.
    /// </summary>
    [Fact]
    public void ZeroDurationIsRejectedWhenNotAllowed()
    {
        Assert.False(DurationInput.TryParseSeconds("0:00", out var rejected, allowZero: false));
        Assert.Equal(0, rejected);
        Assert.True(DurationInput.TryParseSeconds("0:00", out var zero));
        Assert.Equal(0, zero);
        Assert.True(DurationInput.TryParseSeconds("0:00:01", out var oneSecond, allowZero: false));
        Assert.Equal(1, oneSecond);
    }

    [Fact]
    public void BlankCountsAsZeroOnlyWhenAsked()
    {
        // Blank text fails unless emptyAsZero is passed.
        Assert.False(DurationInput.TryParseSeconds(" ", out _));
        Assert.True(DurationInput.TryParseSeconds(" ", out var zero, emptyAsZero: true));
        Assert.Equal(0, zero);
    }
}
