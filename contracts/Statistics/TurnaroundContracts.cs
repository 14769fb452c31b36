using Melteria.Shared.Common;
using Volo.Abp.Application.Services;

namespace Melteria.Pacs.Statistics;

/// <summary>The hours a segment of the reporting took, over the studies of a group.</summary>
public class TurnaroundSegmentDto
{
    public int Count { get; set; }
    public double MedianHours { get; set; }
    public double P90Hours { get; set; }
    public double MinHours { get; set; }
    public double MaxHours { get; set; }
}

public class TurnaroundGroupDto
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public long Studies { get; set; }
    public TurnaroundSegmentDto CreatedToReported { get; set; } = new();
    public TurnaroundSegmentDto ReportedToVerified { get; set; } = new();
    public TurnaroundSegmentDto CreatedToVerified { get; set; } = new();
}

public class TurnaroundReportDto
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public string GroupBy { get; set; } = string.Empty;
    public long TotalStudies { get; set; }
    public long StudiesWithoutCompleteTimings { get; set; }
    public List<TurnaroundGroupDto> Groups { get; set; } = [];
}

/// <summary>How long reports took, from creation to report to verification, by modality, branch or reporter.</summary>
public interface ITurnaroundAppService : IApplicationService
{
    Task<ResultDto<TurnaroundReportDto>> GetTurnaroundAsync(DateTime from, DateTime to, string groupBy, List<Guid> branchIds);
}
