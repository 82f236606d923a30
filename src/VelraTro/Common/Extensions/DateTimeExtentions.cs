/*
 * Extension helpers convert between DateTime and Unix epoch time, format nullable dates as text,
 * and compute inclusive day counts, relative-age labels, month bounds and day ranges. ToTicks
 * raises dates below the SQL Server datetime minimum before converting. ToDateTime reads its input
 * as milliseconds or seconds depending on its size. Relative-age labels go through L.Get with a
 * Chinese fallback text. No method keeps state.
 */
using System.Data.SqlTypes;
using VelraTro.Localization;

namespace VelraTro.Common.Extensions;

/// <summary>
/// 时间拓展
/// </summary>
public static class DateTimeExtentions
{
	/// <summary>
	/// 时间转ticks
	/// </summary>
	/// <param name="dateTime"></param>
	/// <returns></returns>
	public static long ToTicks(this DateTime dateTime)
	{
        //由于DateTimeOffset类的表示的时间是UTC时间，而中国属于东八区，比UTC要快8小时, 所以会报错: 
        //范围在 0001-01-01 00:00:00 到 9999-12-31 23:59:59 时间之内
        //为防止客户端的系统时间小于SQL数据库中的datetime类型的最小时间1753年，所以为了避免这种情况，此处做系统最小时间处理
        //微软的数据库类里面有对Datetime支持的类，System.Data.SqlTypes.SqlDateTime, 这个类最小支持1753年的时间，
        if (dateTime < SqlDateTime.MinValue.Value)
        {
            dateTime = SqlDateTime.MinValue.Value;
        }
        // 返回Unix毫秒数的偏移量。
        return (new DateTimeOffset(dateTime)).ToUnixTimeMilliseconds();
    }

	/// <summary>
	/// ticks转时间
	/// </summary>
	/// <param name="timeTicks"></param>
	/// <returns></returns>
	public static DateTime ToDateTime(this long timeTicks)
    {
        // Values above 9999999999 are read as milliseconds, and smaller ones as seconds; e.g.
        // 1700000000 is read as seconds, while 1700000000000 is read as milliseconds.
        if (timeTicks > 9999999999L)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(timeTicks).ToLocalTime().DateTime;
        }
        // 日期时间原点（精度：秒级）
        return DateTimeOffset.FromUnixTimeSeconds(timeTicks).ToLocalTime().DateTime;
    }

    public static string FormatShortStr(DateTime? dt)
    {
        if (!dt.HasValue)
        {
            return string.Empty;
        }
        // The date is converted to local time first, and years up to 1900 are treated as no date,
        // so values such as DateTime.MinValue format as an empty string.
        var targetDate = dt.Value.ToLocalTime();
        if (targetDate.Year <= 1900) {
            return string.Empty;
        }
        return targetDate.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Applies the same null and year checks as FormatShortStr, but adds a 24-hour time to the
    /// output.
    /// </summary>
    public static string FormatStr(DateTime? dt)
    {
        if (!dt.HasValue)
        {
            return string.Empty;
        }
        var targetDate = dt.Value.ToLocalTime();
        if (targetDate.Year <= 1900) {
            return string.Empty;
        }
        return targetDate.ToString("yyyy-MM-dd HH:mm:ss");
    }

	/// <summary>
	/// 计算天数 DateDiff
	/// </summary>
	/// <param name="dateEnd">结束时间</param>
	/// <param name="dateStart">开始时间</param>
	/// <returns></returns>
	public static int DateDiff(this DateTime dateEnd, DateTime dateStart)
    {
        // The short date string round trip drops the time of day, and the +1 makes the count
        // inclusive: the same day gives 1, and consecutive days give 2.
        DateTime dt = Convert.ToDateTime(dateStart.ToShortDateString());
        return  Convert.ToDateTime(dateEnd.ToShortDateString()).Subtract(dt).Days + 1;
    }

    public static string TimeDiff(this DateTime dateStart)
    {
        // Units are checked from largest to smallest and each count is floored, with a year taken
        // as 365 days and a month as 31. E.g. 40 days gives 1 month; under a minute, or a future
        // start, gives the just-now text.
        var ts = DateTime.Now - dateStart;
        int time = 0;
        if (ts.TotalDays >= 365)
        {
            time = (int)Math.Floor(ts.TotalDays / 365);
            return L.Get("TimeDiff_YearsAgo_Format", "{0}年前", time);
        }
        else if (ts.TotalDays >= 31) {
            time = (int)Math.Floor(ts.TotalDays / 31);
            return L.Get("TimeDiff_MonthsAgo_Format", "{0}月前", time);
        }
        else if (ts.TotalDays >= 1) {
            time = (int)Math.Floor(ts.TotalDays);
            return L.Get("TimeDiff_DaysAgo_Format", "{0}天前", time);
        }
        else if (ts.TotalHours >= 1) {
            time = (int)Math.Floor(ts.TotalHours);
            return L.Get("TimeDiff_HoursAgo_Format", "{0}小时前", time);
        }
        else if (ts.TotalMinutes >= 1) {
            time = (int)Math.Floor(ts.TotalMinutes);
            return L.Get("TimeDiff_MinutesAgo_Format", "{0}分钟前", time);
        }
        return L.Get("TimeDiff_JustNow", "刚刚");
    }

    /// <summary>
    /// 获取给定日期的本月的第一天
    /// </summary>
    /// <param name="datetime"></param>
    /// <returns></returns>
    public static DateTime FirstDayOfMonth(this DateTime datetime)
    {
        return datetime.AddDays(1 - datetime.Day);
    }

    /// <summary>
    /// 获取给定日期的本月的最后一天
    /// </summary>
    /// <param name="datetime"></param>
    /// <returns></returns>
    public static DateTime LastDayOfMonth(this DateTime datetime)
    {
        // Adding a month from the 1st and stepping back a day lets AddMonths handle month lengths
        // and leap years; e.g. Feb 10 in a leap year gives Feb 29, with the time of day kept.
        return datetime.AddDays(1 - datetime.Day).AddMonths(1).AddDays(-1);
    }

    public static IEnumerable<DateTime> CalculationDateDifference(this DateTime beginDate, DateTime endDate)
    {
        var dates = new List<DateTime>();

        // Each date keeps beginDate's time of day. An endDate before beginDate gives an empty
        // list, and if endDate's time of day is earlier, its own day is left out.
        for (var date = beginDate; date <= endDate; date = date.AddDays(+1))
        {
            dates.Add(date);
        }
        return dates;
    }

}
