namespace Melteria.Pacs.Statistics;

public partial class TurnaroundAppService
{
    /// <summary>The window from <paramref name="from"/> to <paramref name="to"/>, its start moved up so that it spans at most <see cref="MaxRangeDays"/> days.</summary>
    private static (DateTime Start, DateTime End) GetReportingWindow(DateTime from, DateTime to)
    {
        var earliest = to.AddDays(-MaxRangeDays);
        return (from < earliest ? earliest : from, to);
    }
}
