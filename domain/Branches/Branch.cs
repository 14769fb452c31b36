using FluentResults;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs;

/// <summary>A site of the tenant whose modalities send studies.</summary>
public class Branch : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public string Name { get; set; }
    public string Code { get; set; }
    public string SendingAeTitle { get; set; }
    public string BranchLocalIpDns { get; set; }

    /// <summary>The address of the branch's PACS router; null when it has none.</summary>
    public string? PacsRouterRealIP { get; set; }

    public ICollection<BranchLog> Logs { get; protected set; } = new List<BranchLog>();

    protected Branch()
    {
    }

    public static Result<Branch> TryCreate(Guid id, string name, string sendingAeTitle, string branchLocalIpDns)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return Result.Fail("The branch name is required.");
        }

        return new Branch { Id = id, Name = name.Trim(), SendingAeTitle = sendingAeTitle, BranchLocalIpDns = branchLocalIpDns };
    }

    public void AddLog(BranchLog log) => Logs.Add(log);

    /// <summary>
    /// The address of the branch's DICOM engine, reached through its PACS router (Orthanc's port 8042 unless the router
    /// address names one); null when the branch has no router, so its studies cannot be retrieved.
    /// </summary>
    public string? GetDicomEngineBaseUrlOrNull()
    {
        if (string.IsNullOrWhiteSpace(PacsRouterRealIP))
        {
            return null;
        }

        var address = PacsRouterRealIP.Contains("://") ? PacsRouterRealIP : "http://" + PacsRouterRealIP;
        return new Uri(address).IsDefaultPort && !PacsRouterRealIP.Contains(':') ? $"{address.TrimEnd('/')}:8042" : address.TrimEnd('/');
    }
}

/// <summary>A snapshot of a branch taken when it was created, updated or deleted.</summary>
public class BranchLog : CreationAuditedEntity<Guid>
{
    public Guid BranchId { get; protected set; }
    public string BranchName { get; protected set; }
    public string Code { get; protected set; }
    public string SendingAeTitle { get; protected set; }
    public string BranchLocalIpDns { get; protected set; }
    public string UserName { get; protected set; }
    public BranchActionType Action { get; protected set; }
    public string ActionDescription { get; protected set; }

    protected BranchLog()
    {
    }

    public static BranchLog Create(Branch branch, Guid? userId, string userName, BranchActionType action, DateTime actionTime) => new()
    {
        Id = Guid.NewGuid(),
        BranchId = branch.Id,
        BranchName = branch.Name,
        Code = branch.Code,
        SendingAeTitle = branch.SendingAeTitle,
        BranchLocalIpDns = branch.BranchLocalIpDns,
        CreatorId = userId,
        UserName = userName,
        Action = action,
        ActionDescription = $"Branch {branch.Name} {action.ToString().ToLowerInvariant()}d",
        CreationTime = actionTime
    };
}

public enum BranchActionType
{
    Create,
    Update,
    Delete
}

public record BranchCreated(Guid Id, Guid? TenantId);

public record BranchUpdated(Guid Id, Guid? TenantId);

public record BranchDeletedEvent(Guid Id, Guid? TenantId);
