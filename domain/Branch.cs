using FluentResults;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs;

/// <summary>A site of the tenant whose modalities send studies.</summary>
public class Branch : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public string Name { get; set; }
    public string SendingAeTitle { get; set; }
    public string BranchLocalIpDns { get; set; }

    protected Branch()
    {
    }

    public static Result<Branch> TryCreate(Guid id, string name, string sendingAeTitle, string branchLocalIpDns)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return Result.Fail("The branch name is required.");
        }

        return new Branch { Id = id, Name = name, SendingAeTitle = sendingAeTitle, BranchLocalIpDns = branchLocalIpDns };
    }
}
