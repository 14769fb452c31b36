/*
 * Defines the request and response shapes for rules that pick up to three performing physicians
 * for a branch, a modality group and a weekday. The create and update classes are Mediator
 * commands whose response is already a ResultDto. Delete and get answer with a FluentResults
 * Result, whose type differs from the ResultDto that the app service returns for those calls. The
 * list query adds optional filters to ABP paging and sorting.
 */
using FluentResults;
using Mediator;
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Pacs;

public class AutoAssignPerformingPhysicianDto : EntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public Guid BranchId { get; set; }
    public string BranchName { get; set; }
    public Guid ModalityGroupId { get; set; }
    public string ModalityGroupName { get; set; }
    /// <summary>
    /// System.DayOfWeek, so Sunday is 0 and Saturday is 6; a rule for Monday holds 1.
    /// </summary>
    public DayOfWeek DayOfWeek { get; set; }
    /// <summary>
    /// Each of the three slots pairs a nullable id with a name string. Nothing in these types
    /// derives the name from the id, so whoever fills a slot has to keep the two in step; a null id
    /// is allowed in every slot.
    /// </summary>
    public Guid? FirstAssignedId { get; set; }
    public string FirstAssignedName { get; set; }
    public Guid? SecondAssignedId { get; set; }
    public string SecondAssignedName { get; set; }
    public Guid? ThirdAssignedId { get; set; }
    public string ThirdAssignedName { get; set; }
}

public class CreateAutoAssignPerformingPhysicianDto : ICommand<ResultDto<AutoAssignPerformingPhysicianDto>>
{
    public Guid BranchId { get; set; }
    public string BranchName { get; set; }
    public Guid ModalityGroupId { get; set; }
    public string ModalityGroupName { get; set; }
    public DayOfWeek DayOfWeek { get; set; }
    public Guid? FirstAssignedId { get; set; }
    public string FirstAssignedName { get; set; }
    public Guid? SecondAssignedId { get; set; }
    public string SecondAssignedName { get; set; }
    public Guid? ThirdAssignedId { get; set; }
    public string ThirdAssignedName { get; set; }
}

public class UpdateAutoAssignPerformingPhysicianDto : ICommand<ResultDto<AutoAssignPerformingPhysicianDto>>
{
    /// <summary>
    /// The update carries the rule's Id in its body, unlike the create command, which has neither
    /// an Id nor a TenantId.
    /// </summary>
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public string BranchName { get; set; }
    public Guid ModalityGroupId { get; set; }
    public string ModalityGroupName { get; set; }
    public DayOfWeek DayOfWeek { get; set; }
    public Guid? FirstAssignedId { get; set; }
    public string FirstAssignedName { get; set; }
    public Guid? SecondAssignedId { get; set; }
    public string SecondAssignedName { get; set; }
    public Guid? ThirdAssignedId { get; set; }
    public string ThirdAssignedName { get; set; }
}

public record DeleteAutoAssignPerformingPhysicianCommand(Guid Id) : ICommand<Result<bool>>;

public record GetAutoAssignPerformingPhysicianQuery(Guid Id) : IQuery<Result<AutoAssignPerformingPhysicianDto>>;

public class GetAutoAssignPerformingPhysicianListQuery : PagedAndSortedResultRequestDto, IQuery<PagedResultDto<AutoAssignPerformingPhysicianDto>>
{
    /// <summary>
    /// These filters are nullable, unlike the matching fields of the DTO, so a request can leave
    /// any of them out. SkipCount, MaxResultCount and Sorting come from
    /// PagedAndSortedResultRequestDto.
    /// </summary>
    public Guid? BranchId { get; set; }
    public Guid? ModalityGroupId { get; set; }
    public DayOfWeek? DayOfWeek { get; set; }
}

public interface IAutoAssignPerformingPhysicianAppService : IApplicationService
{
    Task<ResultDto<AutoAssignPerformingPhysicianDto>> CreateAsync(CreateAutoAssignPerformingPhysicianDto input);
    Task<ResultDto<bool>> DeleteAsync(Guid id);
    Task<ResultDto<AutoAssignPerformingPhysicianDto>> GetAsync(Guid id);
    Task<PagedResultDto<AutoAssignPerformingPhysicianDto>> GetListAsync(GetAutoAssignPerformingPhysicianListQuery input);
    Task<ResultDto<AutoAssignPerformingPhysicianDto>> UpdateAsync(UpdateAutoAssignPerformingPhysicianDto input);
}
