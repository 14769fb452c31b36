/*
 * Holds a tenant-scoped local copy of an external user together with a list of snapshot logs, one
 * appended per create or update through AddLog. LocalUserLog.Create builds each snapshot from
 * plain values, so a log keeps the user's fields as they were then, even after later changes to
 * the user. LocalUserCreated and LocalUserUpdated carry only ids, so a handler must load the user
 * to read its data.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs;

/// <summary>The local copy of a user of the user-management service, kept in step by its events.</summary>
public class LocalUser : AggregateRoot<Guid>, IMultiTenant, IHasEntityVersion
{
    public Guid? TenantId { get; set; }
    public Guid? CreatorId { get; set; }
    public DateTime CreationTime { get; set; }
    public Guid? LastModifierId { get; set; }
    public int EntityVersion { get; set; }
    public string UserName { get; set; }
    public string Name { get; set; }
    public string Surname { get; set; }
    public string Email { get; set; }
    public string PhoneNumber { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Starts as an empty array rather than null, so callers can enumerate the roles of a user that
    /// never had any set.
    /// </summary>
    public string[] Roles { get; set; } = [];

    /// <summary>The modality groups whose studies the user is limited to; empty means no limit.</summary>
    public string[] RestrictedModalityGroups { get; protected set; } = [];

    public ICollection<LocalUserLog> Logs { get; protected set; } = new List<LocalUserLog>();

    public LocalUser()
    {
    }

    public LocalUser(Guid id) : base(id)
    {
    }

    /// <summary>
    /// Null is stored as an empty array, which the property's rule reads as no limit, so passing
    /// null lifts every restriction.
    /// </summary>
    public void SetRestrictedModalityGroups(string[] modalityGroups) => RestrictedModalityGroups = modalityGroups ?? [];

    public void AddLog(LocalUserLog log) => Logs.Add(log);
}

/// <summary>A snapshot of a user taken when it was created or updated.</summary>
public class LocalUserLog : Entity<Guid>
{
    public Guid UserId { get; protected set; }
    public string UserName { get; protected set; }
    public string Name { get; protected set; }
    public string Surname { get; protected set; }
    public string Email { get; protected set; }
    public string PhoneNumber { get; protected set; }
    public bool IsActive { get; protected set; }
    public Guid? CreatorId { get; protected set; }
    public string CreatorUserName { get; protected set; }
    public LocalUserActionType Action { get; protected set; }
    public string ActionDescription { get; protected set; }
    public DateTime CreationTime { get; protected set; }

    protected LocalUserLog()
    {
    }

    /// <summary>
    /// Each call makes a new Guid for the log, so two snapshots of the same user never share an id;
    /// actionTime becomes the log's CreationTime.
    /// </summary>
    public static LocalUserLog Create(Guid userId, string userName, string name, string surname, string email, string phoneNumber, bool isActive,
        Guid? creatorId, string creatorUserName, LocalUserActionType action, string actionDescription, DateTime actionTime) => new()
    {
        Id = Guid.NewGuid(),
        UserId = userId,
        UserName = userName,
        Name = name,
        Surname = surname,
        Email = email,
        PhoneNumber = phoneNumber,
        IsActive = isActive,
        CreatorId = creatorId,
        CreatorUserName = creatorUserName,
        Action = action,
        ActionDescription = actionDescription,
        CreationTime = actionTime
    };
}

public enum LocalUserActionType
{
    Create,
    Update
}

public record LocalUserCreated(Guid LocalUserId, Guid? TenantId, Guid? CreatorId);

public record LocalUserUpdated(Guid LocalUserId, Guid? TenantId, Guid? LastModifierId);
