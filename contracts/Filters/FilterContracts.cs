/*
 * Lets a user save named filters per FilterType, list them, delete one and mark one as the
 * default. The app service takes SaveFilterDto, while the Mediator command repeats the same four
 * values. The commands answer with a bare FluentResults Result, which holds only success or
 * failure.
 */
using FluentResults;
using Mediator;
using Melteria.Pacs.Domain.Shared.Filters;
using Melteria.Shared.Common;
using Volo.Abp.Application.Services;

namespace Melteria.Pacs.Application.Contracts.Filters;

public class SaveFilterDto
{
    public string FilterName { get; set; }
    /// <summary>
    /// FilterParameters is an opaque string; these types fix no format for it.
    /// </summary>
    public string FilterParameters { get; set; }
    public FilterType FilterType { get; set; }
    public bool IsDefault { get; set; }
}

public record SavedFilterDto(Guid Id, string FilterName, string FilterParameters, bool IsDefault, DateTime CreationTime, string CreatorUserName);

public record SaveUserFilterCommand(string FilterName, string FilterParameters, FilterType FilterType, bool IsDefault) : ICommand<Result>;

public record DeleteUserFilterCommand(Guid FilterId) : ICommand<Result>;

public record SetDefaultUserFilterCommand(Guid FilterId) : ICommand<Result>;

public class GetSavedFiltersQuery : IQuery<Result<List<SavedFilterDto>>>
{
    public FilterType FilterType { get; init; }
}

/// <summary>
/// The value is nullable, so a successful result can still carry no filter.
/// </summary>
public class GetDefaultUserFilterQuery : IQuery<Result<SavedFilterDto?>>
{
    public FilterType FilterType { get; init; }
}

public interface IUserFilterAppService : IApplicationService
{
    Task<ResultDto> SaveFilterAsync(SaveFilterDto input);
    Task<ResultDto<List<SavedFilterDto>>> GetSavedFiltersAsync(FilterType filterType);
    Task<ResultDto> DeleteFilterAsync(Guid filterId);
    Task<ResultDto> SetDefaultFilterAsync(Guid filterId);
    Task<ResultDto<SavedFilterDto?>> GetDefaultFilterAsync(FilterType filterType);
}
