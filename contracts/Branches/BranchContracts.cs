/*
 * Carries branch data in and out of the PACS: a full-audited read model, a log entry per action,
 * Mediator commands to create, update and delete a branch, and queries for one branch, a filtered
 * page, a branch's log and a plain option list. The DTOs and messages sit in Melteria.Pacs while
 * the app service interface sits in Melteria.Pacs.Pacs, so a consumer of both needs both
 * namespaces.
 */
using FluentResults;
using Mediator;
using Melteria.Masterdata.PagedResultToSelectTwo;
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Pacs
{
    /// <summary>
    /// FullAuditedEntityDto adds the Guid Id and the creation, modification and deletion audit
    /// fields to these branch fields.
    /// </summary>
    public class BranchDto : FullAuditedEntityDto<Guid>
    {
        public Guid? TenantId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string SendingAETitle { get; set; }
        public string BranchLocalIpDns { get; set; }
        public string? PacsRouterRealIP { get; set; }
    }

    /// <summary>
    /// Positional record: arguments bind by position, so adding or reordering parameters changes
    /// every construction site, and two entries are equal only when all ten values match.
    /// </summary>
    public record BranchLogDto(Guid BranchId, string BranchName, string Code, string SendingAeTitle, string BranchLocalIpDns,
        Guid? CreatorId, string UserName, BranchActionType Action, string ActionDescription, DateTime CreationTime);

    public class CreateBranchDto : ICommand<ResultDto<BranchDto>>
    {
        /// <summary>
        /// Nullable here, whereas UpdateBranchDto requires an Id.
        /// </summary>
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string SendingAETitle { get; set; }
        public string? BranchLocalIpDns { get; set; }
        public string? Code { get; set; }
        public string? PacsRouterRealIP { get; set; }
    }

    /// <summary>A null field keeps the stored value.</summary>
    public class UpdateBranchDto : ICommand<ResultDto<BranchDto>>
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? SendingAETitle { get; set; }
        public string? Code { get; set; }
        public string? BranchLocalIpDns { get; set; }
        public string? PacsRouterRealIP { get; set; }
    }

    public record DeleteBranchCommand(Guid BranchId) : ICommand<Result<bool>>;

    public record GetBranchQuery(Guid BranchId) : IQuery<Result<BranchDto>>;

    /// <summary>
    /// Each text filter is nullable, so it can be left out.
    /// </summary>
    public class GetBranchesListQuery : PagedAndSortedResultRequestDto, IQuery<PagedResultDto<BranchDto>>
    {
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? SendingAETitle { get; set; }
    }

    public class GetBranchLogQuery : PagedAndSortedResultRequestDto, IQuery<PagedResultDto<BranchLogDto>>
    {
        public Guid BranchId { get; set; }
    }

    /// <summary>
    /// Takes no parameters. Its response is a FluentResults Result wrapping the option list, while
    /// the matching app service method returns a ResultDto of the same list.
    /// </summary>
    public class GetBranchesSelectTwoListQuery : IQuery<Result<List<SelectTwoDto<Guid>>>>
    {
    }
}

namespace Melteria.Pacs.Pacs
{
    public interface IBranchAppService : IApplicationService
    {
        Task<ResultDto<BranchDto>> CreateAsync(CreateBranchDto input);
        Task<ResultDto<bool>> DeleteAsync(Guid branchId);
        Task<ResultDto<BranchDto>> GetAsync(Guid branchId);
        Task<PagedResultDto<BranchLogDto>> GetBranchLogListAsync(GetBranchLogQuery input);
        Task<PagedResultDto<BranchDto>> GetListAsync(GetBranchesListQuery input);
        Task<ResultDto<BranchDto>> UpdateAsync(UpdateBranchDto input);
        Task<ResultDto<List<SelectTwoDto<Guid>>>> GetBranchesSelectTwoListAsync();
    }
}
