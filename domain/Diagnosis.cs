/*
 * Holds one diagnosis of a tenant, with a required title and optional details; the protected
 * constructor is left for the persistence layer.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs;

/// <summary>A diagnosis of the tenant's master list.</summary>
public class Diagnosis : AggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public string Title { get; set; }
    public string? Details { get; set; }

    protected Diagnosis()
    {
    }

    public Diagnosis(Guid id, string title, string? details) : base(id)
    {
        Title = title;
        Details = details;
    }
}
