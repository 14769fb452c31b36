/*
 * Exposes the user-filter operations as an application service. Each method builds the matching
 * command or query, sends it through IMediator to the handlers that act on the current user's
 * filters, and converts the FluentResults outcome into a ResultDto. Failures become ResultDto
 * errors instead of exceptions, and successful query values are passed through unchanged.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mediator;
using Melteria.Pacs.Application.Contracts.Filters;
using Melteria.Shared.Common;
using Volo.Abp.Application.Services;
using Volo.Abp.Users;

namespace Melteria.Pacs.Application.Filters;

/// <summary>
/// Application service for user filter operations.
/// </summary>
public class UserFilterAppService(IMediator mediator) 
    : ApplicationService, IUserFilterAppService
{
    public async Task<ResultDto> SaveFilterAsync(SaveFilterDto input)
    {
        var command = new SaveUserFilterCommand(
            input.FilterName,
            input.FilterParameters,
            input.FilterType,
            input.IsDefault
        );

        // Send dispatches to SaveUserFilterCommandHandler, which catches its own exceptions, so
        // failures arrive here as a failed Result.
        var result = await mediator.Send(command).ConfigureAwait(false);

        if (result.IsFailed)
        {
            // Only the first error's message is forwarded; any further errors in the Result are
            // not included in the ResultDto.
            return ResultDto.FromError(result.Errors.First().Message);
        }

        return ResultDto.Ok();
    }

    public async Task<ResultDto<List<SavedFilterDto>>> GetSavedFiltersAsync(
        Melteria.Pacs.Domain.Shared.Filters.FilterType filterType)
    {
        var query = new GetSavedFiltersQuery { FilterType = filterType };
        var result = await mediator.Send(query).ConfigureAwait(false);

        if (result.IsFailed)
        {
            return ResultDto<List<SavedFilterDto>>.FromError(result.Errors.First().Message);
        }

        // The list arrives already sorted by name from the query handler and is returned as it is.
        return ResultDto<List<SavedFilterDto>>.Ok(result.Value);
    }

    public async Task<ResultDto> DeleteFilterAsync(Guid filterId)
    {
        var command = new DeleteUserFilterCommand(filterId);
        var result = await mediator.Send(command).ConfigureAwait(false);

        if (result.IsFailed)
        {
            return ResultDto.FromError(result.Errors.First().Message);
        }

        return ResultDto.Ok();
    }

    public async Task<ResultDto> SetDefaultFilterAsync(Guid filterId)
    {
        var command = new SetDefaultUserFilterCommand(filterId);
        var result = await mediator.Send(command).ConfigureAwait(false);

        if (result.IsFailed)
        {
            return ResultDto.FromError(result.Errors.First().Message);
        }

        return ResultDto.Ok();
    }

    public async Task<ResultDto<SavedFilterDto?>> GetDefaultFilterAsync(
        Melteria.Pacs.Domain.Shared.Filters.FilterType filterType)
    {
        var query = new GetDefaultUserFilterQuery { FilterType = filterType };
        var result = await mediator.Send(query).ConfigureAwait(false);

        if (result.IsFailed)
        {
            return ResultDto<SavedFilterDto?>.FromError(result.Errors.First().Message);
        }

        // A null value here means the user has no default filter of that type, not that the query
        // failed.
        return ResultDto<SavedFilterDto?>.Ok(result.Value);
    }
}
