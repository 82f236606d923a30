/*
 * Provides DateTime helpers for Unix timestamp conversion, display formatting, day counts, "time
 * ago" text, month boundaries, date ranges and settlement (billing) cycles. The timestamp pair
 * converts in both directions, and ToDateTime accepts either seconds or milliseconds.
 * GetSettlementCycle is the public entry for cycles. It normalises the reference date and then
 * dispatches to a natural-month calculation or to a custom settlement-day calculation. Both return
 * a SettlementCycle built as (belonging month, start, end), and both optionally clip it against
 * DateTime.Today.
 */
using VelraTro.Localization;
using VelraTro.Model;
using System.Collections.Generic;

namespace System
{
    /// <summary>
    /// 日期时间扩展方法
    /// </summary>
    public static class DateTimeExtentions
    {
        #region Conver Ticks to DateTime

        /// <summary>
        /// 转换成时间戳(毫秒值)
        /// </summary>
        /// <param name="dateTime">时间</param>
        /// <returns>时间戳(毫秒值)</returns>
        public static long ToTicks(this DateTime dateTime)
        {
            // Dates earlier than the SQL Server minimum (1753-01-01) are raised to that minimum
            // before conversion, so DateTime.MinValue never yields a timestamp before it.
            if (dateTime < System.Data.SqlTypes.SqlDateTime.MinValue.Value) dateTime = System.Data.SqlTypes.SqlDateTime.MinValue.Value;

            // DateTimeOffset applies the local offset to Local and Unspecified kinds and zero
            // offset to Utc, so the same wall-clock value with different Kinds gives different
            // milliseconds.
            return new DateTimeOffset(dateTime).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// 转换成时间
        /// </summary>
        /// <param name="timeTicks">时间戳(毫秒值)</param>
        /// <returns>本地时间</returns>
        public static DateTime ToDateTime(this long timeTicks)
        {
            DateTimeOffset dateTimeOffset;

            // Values above ten digits are read as milliseconds and the rest as seconds. For
            // example, 1700000000 is taken as seconds and 1700000000000 as milliseconds. Zero and
            // negative values take the seconds branch.
            if (9999999999L < timeTicks)
            {
                dateTimeOffset = DateTimeOffset.FromUnixTimeMilliseconds(timeTicks);
                dateTimeOffset = dateTimeOffset.ToLocalTime();
                // DateTimeOffset.DateTime returns local wall-clock time with Kind Unspecified, not
                // Kind Local.
                return dateTimeOffset.DateTime;
            }

            dateTimeOffset = DateTimeOffset.FromUnixTimeSeconds(timeTicks);
            dateTimeOffset = dateTimeOffset.ToLocalTime();
            return dateTimeOffset.DateTime;
        }

        #endregion Conver Ticks to DateTime

        #region Get DateTime Format String

        /// <summary>
        /// 格式化日期(yyyy-MM-dd)
        /// </summary>
        /// <param name="dt">日期</param>
        /// <returns>格式化后的字符串</returns>
        public static string FormatShortStr(DateTime? dt)
        {
            if (!dt.HasValue)
            {
                return string.Empty;
            }

            // ToLocalTime treats an Unspecified value as UTC and shifts it, while a Local value is
            // left unchanged.
            DateTime time = dt.Value.ToLocalTime();

            // A value whose local year is 1900 or earlier formats as an empty string, the same
            // result as null.
            if (time.Year <= 1900)
            {
                return string.Empty;
            }

            return time.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// 格式化日期(yyyy-MM-dd HH:mm:ss)
        /// </summary>
        /// <param name="dt">日期</param>
        /// <returns>格式化后的字符串</returns>
        public static string FormatStr(DateTime? dt)
        {
            if (!dt.HasValue)
            {
                return string.Empty;
            }

            DateTime time = dt.Value.ToLocalTime();

            // This uses the same year-1900 cutoff as FormatShortStr, applied after conversion to
            // local time.
            if (time.Year <= 1900)
            {
                return string.Empty;
            }

            return time.ToString("yyyy-MM-dd HH:mm:ss");
        }

        #endregion Get DateTime Format String

        #region DateDiff

        /// <summary>
        /// 计算两个日期相差天数（开始日期与结束日期相差天数）
        /// </summary>
        /// <param name="dateEnd">结束日期</param>
        /// <param name="dateStart">开始日期</param>
        /// <returns>两个日期相差天数（开始日期与结束日期相差天数）</returns>
        public static int DateDiff(this DateTime dateEnd, DateTime dateStart)
        {
            // The round trip through ToShortDateString and Convert.ToDateTime drops the time of
            // day. It uses the current culture for both steps.
            DateTime date = Convert.ToDateTime(dateStart.ToShortDateString());

            // The +1 makes the count inclusive. The same day gives 1, and 2024-03-01 to 2024-03-05
            // gives 5. An end date before the start date gives 0 or less.
            return Convert.ToDateTime(dateEnd.ToShortDateString()).Subtract(date).Days + 1;
        }

        /// <summary>
        /// 计算时间差
        /// </summary>
        /// <param name="dateStart">当前时间</param>
        /// <returns>相差100年，1个月，1天，1小时，1分钟</returns>
        public static string TimeDiff(this DateTime dateStart)
        {
            // A dateStart in the future gives a negative span that fails every check below, so it
            // returns the just-now text.
            TimeSpan timeSpan = DateTime.Now - dateStart;

            int value = 0;

            // Units are tested from largest to smallest, and the first one reached wins. A year
            // counts as 365 days and a month as 31 days. So 400 days gives 1 year, 40 days gives 1
            // month, and 30 days gives 30 days.
            if (365 <= timeSpan.TotalDays)
            {
                value = (int)Math.Floor(timeSpan.TotalDays / 365d);
                // This passes the key, the Chinese format text and the floored count to L.Get.
                return L.Get("TimeDiff_YearsAgo_Format", "{0}年前", value);
            }
            if (31 <= timeSpan.TotalDays)
            {
                value = (int)Math.Floor(timeSpan.TotalDays / 31d);
                return L.Get("TimeDiff_MonthsAgo_Format", "{0}月前", value);
            }
            if (1 <= timeSpan.TotalDays)
            {
                value = (int)Math.Floor(timeSpan.TotalDays);
                return L.Get("TimeDiff_DaysAgo_Format", "{0}天前", value);
            }
            if (1 <= timeSpan.TotalHours)
            {
                value = (int)Math.Floor(timeSpan.TotalHours);
                return L.Get("TimeDiff_HoursAgo_Format", "{0}小时前", value);
            }
            if (1 <= timeSpan.TotalMinutes)
            {
                value = (int)Math.Floor(timeSpan.TotalMinutes);
                return L.Get("TimeDiff_MinutesAgo_Format", "{0}分钟前", value);
            }

            // This is reached for any span under one minute, including negative spans.
            return L.Get("TimeDiff_JustNow", "刚刚");
        }

        #endregion DateDiff

        #region Calculation Date Difference

        /// <summary>
        /// 计算当前月第一天。
        /// (DateTime.Now.AddDays(1 - DateTime.Now.Day))
        /// </summary>
        /// <param name="datetime">相对时间</param>
        /// <returns>计算当前月第一天</returns>
        public static DateTime FirstDayOfMonth(this DateTime datetime)
        {
            // The time of day is kept. For example, 2024-03-17 14:00 gives 2024-03-01 14:00.
            return datetime.AddDays(1 - datetime.Day);
        }

        /// <summary>
        /// 计算当前月最后一天。
        /// (DateTime.Now.AddDays(1 - DateTime.Now.Day).AddMonths(1).AddDays(-1))
        /// </summary>
        /// <param name="datetime">相对时间</param>
        /// <returns>计算当前月最后一天</returns>
        public static DateTime LastDayOfMonth(this DateTime datetime)
        {
            // AddMonths starts from the 1st, so short months come out right. 2024-01-31 becomes
            // 2024-01-01, then 2024-02-01, then 2024-01-31, and February 2024 ends on the 29th.
            return datetime.AddDays(1 - datetime.Day).AddMonths(1).AddDays(-1);
        }

        /// <summary>
        /// 获取两个日期之间的日期
        /// </summary>
        /// <param name="beginDate">开始日期</param>
        /// <param name="endDate">结束日期</param>
        /// <returns>两个日期之间的日期</returns>
        public static IEnumerable<DateTime> CalculationDateDifference(this DateTime beginDate, DateTime endDate)
        {
            List<DateTime> results = new List<DateTime>();
            // The range includes both endpoints and compares full values including time. If
            // beginDate is after endDate the list is empty, and the whole list is built before
            // returning.
            for (var date = beginDate; date <= endDate; date = date.AddDays(1))
            {
                results.Add(date);
            }

            return results;
        }

        #endregion Calculation Date Difference

        #region GetSettlementCycle

        /// <summary>
        /// 给定日期获取它所在的结账周期（开始、结束日期）
        /// </summary>
        /// <param name="referenceDate">基准日期，通常是今天或指定计算日期</param>
        /// <param name="settlementDay">结账日（1–31），为0或1时按自然月计算</param>
        /// <param name="isPeriodEndingAtSettlementDay">
        /// 如果 true，表示结账期是“上月结账日+1 ～ 当月结账日”；
        /// 如果 false，表示“当月结账日 ～ 下月结账日-1”。
        /// </param>
        /// <param name="allowBeyondToday">是否允许结账周期结束日期超过今天。为false时会截断结束日期到今天。</param>
        /// <returns>
        /// 返回结算周期信息，包括开始时间、结束时间和所属月份时间。
        /// 如果 allowBeyondToday=false 且开始日期超过今天，返回null。
        /// </returns>
        public static SettlementCycle GetSettlementCycle(this DateTime referenceDate, int settlementDay = 0, bool isPeriodEndingAtSettlementDay = true, bool allowBeyondToday = true)
        {
            // 如果referenceDate无效，使用今天
            var refDate = referenceDate == DateTime.MinValue ? DateTime.Today : referenceDate.Date;

            // 如果结账日无效或为1，按月计算
            if (settlementDay <= 1)
            {
                // settlementDay 0, 1 or any negative value gives the natural month. Values above
                // 31 reach the custom path, where SettlementDate clamps them to each month's last
                // day.
                return GetMonthlySettlementCycle(refDate, allowBeyondToday);
            }

            // 否则按指定结账日计算
            return GetCustomSettlementCycle(refDate, settlementDay, isPeriodEndingAtSettlementDay, allowBeyondToday);
        }

        /// <summary>
        /// 获取指定结账日（settlementDay）的结算周期
        /// </summary>
        /// <param name="referenceDate">基准日期，通常是今天或指定计算日期</param>
        /// <param name="settlementDay">结账日（1–31），为0或1时按自然月计算</param>
        /// <param name="isPeriodEndingAtSettlementDay">
        /// 如果 true，表示结账期是“上月结账日+1 ～ 当月结账日”；
        /// 如果 false，表示“当月结账日 ～ 下月结账日-1”。
        /// </param>
        /// <param name="allowBeyondToday">是否允许结账周期结束日期超过今天。为false时会截断结束日期到今天。</param>
        /// <returns>
        /// 返回结算周期信息，包括开始时间、结束时间和所属月份时间。
        /// 如果 allowBeyondToday=false 且开始日期超过今天，返回null。
        /// </returns>
        private static SettlementCycle GetCustomSettlementCycle(DateTime referenceDate, int settlementDay, bool isPeriodEndingAtSettlementDay = true, bool allowBeyondToday = true)
        {
            // In a month shorter than settlementDay, that month's last day is its settlement day.
            DateTime SettlementDate(DateTime month) => new DateTime(month.Year, month.Month, Math.Min(settlementDay, DateTime.DaysInMonth(month.Year, month.Month)));
            // baseDate is the month the cycle is anchored to. It starts as the reference date's
            // month and is shifted by one month when the reference lies on the other side of this
            // month's settlement date.
            var baseDate = referenceDate;
            DateTime start, end, belong;

            if (isPeriodEndingAtSettlementDay)
            {
                if (referenceDate > SettlementDate(referenceDate))
                {
                    // 本月已过结账日，属于下月结账周期
                    baseDate = referenceDate.AddMonths(1);
                }

                // Example with settlementDay 25: reference 2024-03-10 or 2024-03-25 gives
                // 2024-02-26 to 2024-03-25, belonging to March. Reference 2024-03-26 moves to April
                // and gives 2024-03-26 to 2024-04-25, belonging to April. The belonging month is
                // the month of the end date.
                DateTime monthEnd = SettlementDate(baseDate);
                // The day after the previous month's settlement date. With settlementDay 31 and
                // reference 2024-03-10 this is 2024-02-29 + 1 = 2024-03-01, so each cycle starts
                // right after the one before it.
                DateTime monthStart = SettlementDate(baseDate.AddMonths(-1)).AddDays(1);

                belong = new DateTime(baseDate.Year, baseDate.Month, 1);
                start = monthStart;
                end = monthEnd;
            }
            else
            {
                // Example with settlementDay 25: reference 2024-03-10 moves to February and gives
                // 2024-02-25 to 2024-03-24, belonging to February. Reference 2024-03-25 gives
                // 2024-03-25 to 2024-04-24, belonging to March. In this mode the belonging month
                // is the month of the start date.
                if (referenceDate < SettlementDate(referenceDate))
                {
                    // 本月未到结账日，属于上月周期
                    baseDate = referenceDate.AddMonths(-1);
                }

                DateTime monthStart = SettlementDate(baseDate);
                // The end is the day before the next month's settlement date, so consecutive
                // cycles touch with no gap or overlap.
                DateTime monthEnd = SettlementDate(baseDate.AddMonths(1)).AddDays(-1);

                belong = new DateTime(baseDate.Year, baseDate.Month, 1);
                start = monthStart;
                end = monthEnd;
            }

            // Start is checked before end. A cycle lying wholly in the future therefore gives null
            // instead of a range whose clipped end falls before its start.
            if (!allowBeyondToday && start > DateTime.Today)
            {
                // 如果不允许且开始日期超过今天，则返回null
                return null;
            }
            // Clipping applies only to end, so a cycle that has already started keeps its real
            // start and stops at today.
            if (!allowBeyondToday && end > DateTime.Today)
            {
                // 如果不允许且结束日期超过今天，则设置到今天
                end = DateTime.Today;
            }

            return new SettlementCycle(belong, start, end);
        }

        /// <summary>
        /// 自然月结算周期（结账日 = 0 或 1）
        /// </summary>
        /// <param name="referenceDate">参考日期（一般是 DateTime.Today）</param>
        /// <param name="allowBeyondToday">是否允许结束日期超过今天</param>
        /// <returns>SettlementCycle 对象</returns>
        private static SettlementCycle GetMonthlySettlementCycle(DateTime referenceDate, bool allowBeyondToday = true)
        {
            // The belonging month and start are both the 1st of the reference month, and the time
            // of day is already removed by the caller.
            var start = new DateTime(referenceDate.Year, referenceDate.Month, 1); // 当月1日
            if (!allowBeyondToday && start > DateTime.Today)
            {
                // 如果开始日期超过今天，返回null
                return null;
            }

            // This is the last day of the month. For a reference in 2024-02 it is 2024-02-29.
            var end = start.AddMonths(1).AddDays(-1); // 当月最后一日
            if (!allowBeyondToday && end > DateTime.Today)
            {
                // 如果结束日期超过今天，设置为今天
                end = DateTime.Today;
            }

            // For natural months the belonging month equals the start date.
            return new SettlementCycle(start, start, end);
        }

        #endregion GetSettlementCycle
    }
}
