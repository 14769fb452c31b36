/*
 * Mirrors users from the user-management service into the PACS: LocalUserEto is the event payload,
 * LocalUserDto the read model and LocalUserLogDto an audit entry. The queries return a filtered
 * page of users, a page of one user's log, and two parameterless option lists, one for all local
 * users and one for users who can be consulted.
 */
using FluentResults;
using Mediator;
using Melteria.Masterdata.PagedResultToSelectTwo;
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Events.Distributed;

namespace Melteria.Pacs;

public class LocalUserDto : EntityDto<Guid>
{
    public string Email { get; set; }
    public string Name { get; set; }
    public string Surname { get; set; }
    public string PhoneNumber { get; set; }
    public string UserName { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>
/// Positional record: arguments bind by order, so two string fields such as UserName and
/// CreatorUserName can be swapped without a compile error.
/// </summary>
public record LocalUserLogDto(Guid UserId, string UserName, string Name, string Surname, string Email, string PhoneNumber, bool IsActive,
    Guid? CreatorId, string CreatorUserName, LocalUserActionType Action, string ActionDescription, DateTime CreationTime);

/// <summary>A user as the user-management service publishes it in its created and updated events.</summary>
public class LocalUserEto : IEntityEto<Guid>, IHasEntityVersion
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public Guid? CreatorId { get; set; }
    public Guid? LastModifierId { get; set; }
    /// <summary>
    /// From IHasEntityVersion. A higher version is a later state of the same user, so a receiver
    /// can tell an older event from a newer one.
    /// </summary>
    public int EntityVersion { get; set; }
    public string UserName { get; set; }
    public string Name { get; set; }
    public string Surname { get; set; }
    public string Email { get; set; }
    public string PhoneNumber { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Defaults to an empty collection, so a payload without roles gives no roles rather than null.
    /// </summary>
    public IEnumerable<string> Roles { get; set; } = [];
}

public class GetLocalUsersListQuery : PagedAndSortedResultRequestDto, IQuery<PagedResultDto<LocalUserDto>>
{
    /// <summary>A part of the user's first name.</summary>
    public string? Filter { get; set; }
}

public class GetLocalUserLogListQuery : PagedAndSortedResultRequestDto, IQuery<PagedResultDto<LocalUserLogDto>>
{
    public Guid LocalUserId { get; set; }
}

public class GetLocalUsersSelectTwoListQuery : IQuery<Result<List<SelectTwoDto<Guid>>>>
{
}

public class GetConsultableUsersSelectTwoListQuery : IQuery<Result<List<SelectTwoDto<Guid>>>>
{
}

public interface ILocalUserLookupAppService : IApplicationService
{
    Task<PagedResultDto<LocalUserDto>> GetLocalUsersListAsync(GetLocalUsersListQuery input);
    Task<PagedResultDto<LocalUserLogDto>> GetLocalUserLogListAsync(GetLocalUserLogListQuery input);
    Task<ResultDto<List<SelectTwoDto<Guid>>>> GetLocalUsersSelectTwoListAsync();
    Task<ResultDto<List<SelectTwoDto<Guid>>>> GetConsultableUsersSelectTwoListAsync();
}
