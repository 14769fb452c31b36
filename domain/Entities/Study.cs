using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs.Entities;

/// <summary>A study received from the DICOM engine.</summary>
public class Study : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    /// <summary>The study's id in the DICOM engine.</summary>
    public string DicomStudyId { get; set; }

    protected Study()
    {
    }
}
