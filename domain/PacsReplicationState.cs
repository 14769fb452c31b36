using Volo.Abp.Domain.Entities;

namespace Melteria.Pacs;

/// <summary>The replication state of a tenant's site, keyed by the tenant's id.</summary>
public class PacsReplicationState : Entity<Guid>
{
    /// <summary>Set while a split-brain conflict locks this site until an admin resolves it.</summary>
    public bool ForceReadOnly { get; set; }

    public PacsReplicationState(Guid tenantId) : base(tenantId)
    {
    }
}
