using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs;

/// <summary>A service (exam) of a RIS order, kept as RIS last sent it; its id is RIS's order item id.</summary>
public class OrderService : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid? OrderId { get; set; }
    public string AccessionNumber { get; set; } = string.Empty;
    public string? ServiceName { get; set; }
    public Guid? PerformingPhysicianUserId { get; set; }

    protected OrderService()
    {
    }

    public OrderService(Guid id) : base(id)
    {
    }
}
