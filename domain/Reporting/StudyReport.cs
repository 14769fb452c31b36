using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs.Reporting;

/// <summary>The report of a study.</summary>
public class StudyReport : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    /// <summary>The study's DICOM id.</summary>
    public string StudyIdentifier { get; protected set; }

    /// <summary>The study's DICOM patient id.</summary>
    public string PatientIdentifier { get; protected set; }

    protected StudyReport()
    {
    }
}
