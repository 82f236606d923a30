namespace VelraTro.Model;

/// <summary>
/// 结算周期
/// </summary>
public class SettlementCycle
{
    public SettlementCycle(DateTime belong, DateTime start, DateTime end)
    {
        Belong = belong;
        Start = start;
        End = end;
    }

    /// <summary>
    /// 所属月份（该月1日）
    /// </summary>
    public DateTime Belong { get; }

    /// <summary>
    /// 开始日期
    /// </summary>
    public DateTime Start { get; }

    /// <summary>
    /// 结束日期
    /// </summary>
    public DateTime End { get; }
}
