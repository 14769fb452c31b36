using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs;

/// <summary>A file kept in the blob store: its path there, its original name and type.</summary>
public class Files : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public string FilePath { get; set; }
    public string OriginalName { get; set; }
    public string ContentType { get; set; }
    public string? Code { get; set; }
    public string? Description { get; set; }

    protected Files()
    {
    }

    public Files(Guid id) : base(id)
    {
    }
}
