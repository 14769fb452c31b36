using FluentResults;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs.Pacs.Consult;

/// <summary>The roles of the users that may be asked for a consult.</summary>
public static class ConsultRoles
{
    public const string Radiologist = "Radiologist";
    public const string Consultant = "Consultant";

    public static readonly IReadOnlyList<string> All = [Radiologist, Consultant];
}

/// <summary>A user asking another for a second opinion on a study.</summary>
public class StudyConsult : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid StudyId { get; protected set; }
    public Guid FromUserId { get; protected set; }
    public Guid ToUserId { get; protected set; }
    public string Message { get; protected set; } = string.Empty;

    /// <summary>When the recipient first opened it.</summary>
    public DateTime? ReadTime { get; protected set; }

    protected StudyConsult()
    {
    }

    public static Result<StudyConsult> TryCreate(Guid id, Guid studyId, Guid fromUserId, Guid toUserId, string message)
    {
        if (fromUserId == toUserId)
        {
            return Result.Fail("Pacs:Consult:CannotConsultYourself");
        }

        return new StudyConsult { Id = id, StudyId = studyId, FromUserId = fromUserId, ToUserId = toUserId, Message = message?.Trim() ?? string.Empty };
    }

    public void MarkAsRead(DateTime at) => ReadTime = at;
}
