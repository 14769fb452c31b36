using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs;

/// <summary>A binary change (file or report upload) waiting for the destination site to drain it.</summary>
public class PacsBackupChangeQueueEntry : CreationAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    /// <summary>The name of the request that made the change.</summary>
    public string MessageType { get; set; }

    public Guid? StudyId { get; set; }

    public string DicomStudyId { get; set; }

    /// <summary>The request, as JSON.</summary>
    public string Payload { get; set; }

    public PacsBackupChangeQueueEntry(Guid id) : base(id)
    {
    }
}
