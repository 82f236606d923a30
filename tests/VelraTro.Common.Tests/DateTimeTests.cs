/*
 * Runs the same assertions through two DateTimeExtentions classes, aliased S and V, covering
 * millisecond Unix timestamps, relative-time text, formatting, calendar-day arithmetic and
 * settlement cycles from GetSettlementCycle. One test writes V's relative-time text into the
 * static configuration, so the class joins the ConfigHelper collection.
 */
using Microsoft.Extensions.Configuration;
using S = System.DateTimeExtentions;
using V = VelraTro.Common.Extensions.DateTimeExtentions;

namespace VelraTro.Common.Tests;

[Collection(ConfigHelperCollection.Name)]
public class DateTimeTests
{
    static DateTime D(string s) => DateTime.Parse(s);

    [Theory, InlineData(false), InlineData(true)]
    public void Ticks(bool v)
    {
        // Each theory case binds the delegates to one class, so a single body tests both.
        Func<DateTime, long> ticks = v ? V.ToTicks : S.ToTicks;
        Func<long, DateTime> date = v ? V.ToDateTime : S.ToDateTime;
        var utc = new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc);
        // 2023-11-14 22:13:20 UTC is 1,700,000,000 seconds after the Unix epoch, so ToTicks gives
        // milliseconds.
        Assert.Equal(1700000000000, ticks(utc));
        // ToDateTime reads both seconds and milliseconds, here 1700000000 and 1700000000005, and
        // returns local time.
        Assert.Equal(utc.ToLocalTime(), date(1700000000));
        Assert.Equal(utc.AddMilliseconds(5).ToLocalTime(), date(1700000000005));
        // A ten-digit value like 9999999999 is still read as seconds, landing in 2286.
        Assert.Equal(new DateTime(2286, 11, 20, 17, 46, 39, DateTimeKind.Utc).ToLocalTime(), date(9999999999));
        var d = new DateTime(2024, 6, 15, 12, 0, 0);
        Assert.Equal(d, date(ticks(d)));
        // default(DateTime) gives the same value as 1753-01-01.
        Assert.Equal(ticks(new DateTime(1753, 1, 1)), ticks(default));
    }

    /// <summary>
    /// 400 days shows years, 364 days only 11 months, then days, hours and minutes, and 0 minutes
    /// gives the just-now text.
    /// </summary>
    [Theory]
    [InlineData(400 * 1440, "1年前")]
    [InlineData(364 * 1440, "11月前")]
    [InlineData(3 * 1440, "3天前")]
    [InlineData(300, "5小时前")]
    [InlineData(10, "10分钟前")]
    [InlineData(0, "刚刚")]
    public void TimeDiff(int minutes, string text)
    {
        var d = DateTime.Now.AddMinutes(-minutes);
        Assert.Equal(text, S.TimeDiff(d));
        Assert.Equal(text, V.TimeDiff(d));
    }

    [Fact]
    public void TimeDiffTextFromSettings()
    {
        // V takes its days-ago format from this key; the finally clears the static configuration
        // even if the assertion fails.
        ConfigHelper.Configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["TimeDiff_DaysAgo_Format"] = "{0} days ago" }).Build();
        try { Assert.Equal("2 days ago", V.TimeDiff(DateTime.Now.AddDays(-2))); }
        finally { ConfigHelper.Configuration = null; }
    }

    [Fact]
    public void Format()
    {
        var d = new DateTime(2024, 3, 5, 14, 30, 0, DateTimeKind.Local);
        Assert.Equal("2024-03-05|2024-03-05 14:30:00", S.FormatShortStr(d) + "|" + S.FormatStr(d));
        Assert.Equal("2024-03-05|2024-03-05 14:30:00", V.FormatShortStr(d) + "|" + V.FormatStr(d));
        // Null and 1900-12-31 both format as empty text in both classes.
        foreach (var e in new DateTime?[] { null, new DateTime(1900, 12, 31, 0, 0, 0, DateTimeKind.Local) })
            Assert.Equal("", S.FormatShortStr(e) + S.FormatStr(e) + V.FormatShortStr(e) + V.FormatStr(e));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void Days(bool v)
    {
        Func<DateTime, DateTime, int> diff = v ? V.DateDiff : S.DateDiff;
        Func<DateTime, DateTime> first = v ? V.FirstDayOfMonth : S.FirstDayOfMonth, last = v ? V.LastDayOfMonth : S.LastDayOfMonth;
        Func<DateTime, DateTime, IEnumerable<DateTime>> range = v ? V.CalculationDateDifference : S.CalculationDateDifference;
        // DateDiff ignores the time and counts days inclusively from the second date to the first:
        // 03-01 to 03-05 is 5, the same day is 1, and a first date earlier than the second gives
        // 0.
        Assert.Equal(5, diff(D("2024-03-05 01:00"), D("2024-03-01 23:00")));
        Assert.Equal(1, diff(D("2024-03-01 23:00"), D("2024-03-01 01:00")));
        Assert.Equal(0, diff(D("2024-02-29"), D("2024-03-01")));
        Assert.Equal(D("2024-02-01 10:00"), first(D("2024-02-15 10:00")));
        // The time of day is kept, and since 2024 is a leap year, February ends on the 29th.
        Assert.Equal(D("2024-02-29 10:00"), last(D("2024-02-15 10:00")));
        Assert.Equal(D("2024-01-31"), last(D("2024-01-31")));
        // Days step from the start while before the end, so 03-03 10:00 is out, being past 09:00;
        // a start after the end gives nothing.
        Assert.Equal(new[] { D("2024-03-01 10:00"), D("2024-03-02 10:00") }, range(D("2024-03-01 10:00"), D("2024-03-03 09:00")));
        Assert.Empty(range(D("2024-03-02"), D("2024-03-01")));
    }

    /// <summary>
    /// With endsAtDay, a cycle ends on day and belongs to the end's month; otherwise it starts on
    /// day and belongs to the start's month, and day 0 gives the calendar month. A day past the
    /// month's length is clamped: for day 31, 2024-04-30 starts the cycle to 05-30, and 04-10 falls
    /// in 03-31 to 04-29, which belongs to March.
    /// </summary>
    [Theory]
    [InlineData("2024-02-10", 0, true, "2024-02-01", "2024-02-01", "2024-02-29")]
    [InlineData("2024-03-15", 1, false, "2024-03-01", "2024-03-01", "2024-03-31")]
    [InlineData("2024-03-25", 25, true, "2024-03-01", "2024-02-26", "2024-03-25")]
    [InlineData("2024-12-26", 25, true, "2025-01-01", "2024-12-26", "2025-01-25")]
    [InlineData("2024-04-10", 31, true, "2024-04-01", "2024-04-01", "2024-04-30")]
    [InlineData("2024-04-30", 31, false, "2024-04-01", "2024-04-30", "2024-05-30")]
    [InlineData("2024-04-10", 31, false, "2024-03-01", "2024-03-31", "2024-04-29")]
    [InlineData("2024-03-01", 25, false, "2024-02-01", "2024-02-25", "2024-03-24")]
    [InlineData("2024-03-25", 25, false, "2024-03-01", "2024-03-25", "2024-04-24")]
    public void Cycle(string date, int day, bool endsAtDay, string belong, string start, string end)
    {
        var c = D(date).GetSettlementCycle(day, endsAtDay);
        Assert.Equal((D(belong), D(start), D(end)), (c.Belong, c.Start, c.End));
    }

    /// <summary>
    /// With allowBeyondToday false, a date two months ahead gives null, and the cycle holding today
    /// ends at today.
    /// </summary>
    [Fact]
    public void CycleNotBeyondToday()
    {
        var t = DateTime.Today;
        var first = new DateTime(t.Year, t.Month, 1);
        Assert.Null(t.AddMonths(2).GetSettlementCycle(allowBeyondToday: false));
        Assert.Null(t.AddMonths(2).GetSettlementCycle(10, false, false));
        var c = t.GetSettlementCycle(allowBeyondToday: false);
        Assert.Equal((first, t), (c.Start, c.End));
        Assert.Equal(t, t.GetSettlementCycle(2, false, false).End);
        // default(DateTime) gives a cycle starting on the current month's first day, as if today
        // were given.
        Assert.Equal(first, default(DateTime).GetSettlementCycle().Start);
    }
}
