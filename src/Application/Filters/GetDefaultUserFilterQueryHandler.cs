/*
 * Looks up the signed-in user's default filter of the requested type and maps it to a
 * SavedFilterDto. The outcome is wrapped in a Result, so exceptions reach the caller as failures
 * rather than being thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Mediator;
using Melteria.Pacs.Application.Contracts.Filters;
using Melteria.Pacs.Domain.Filters;
using Volo.Abp.Users;

namespace Melteria.Pacs.Application.Filters;

/// <summary>
/// Handler for getting default user filter.
/// </summary>
public class GetDefaultUserFilterQueryHandler(
    UserFilterManager userFilterManager,
    ICurrentUser currentUser) : IQueryHandler<GetDefaultUserFilterQuery, Result<SavedFilterDto?>>
{
    public async ValueTask<Result<SavedFilterDto?>> Handle(GetDefaultUserFilterQuery query, CancellationToken cancellationToken)
    {
        try
        {
            var userId = currentUser.GetId();
            var filter = await userFilterManager.GetDefaultFilterAsync(userId, query.FilterType).ConfigureAwait(false);

            // Having no default filter counts as success with a null value, not as a failure, so
            // callers must check the value as well as the success flag.
            if (filter == null)
            {
                return Result.Ok<SavedFilterDto?>(null);
            }

            // The creator name is the current user's name, or "Unknown User" when that name is
            // null; it is not a name stored with the filter.
            var dto = new SavedFilterDto(
                filter.Id,
                filter.FilterName,
                filter.FilterParameters,
                filter.IsDefault,
                filter.CreationTime,
                currentUser.UserName ?? "Unknown User"
            );

            return Result.Ok<SavedFilterDto?>(dto);
        }
        catch (Exception ex)
        {
            // Only the exception message survives; its type and stack trace are not carried in the
            // Result.
            return Result.Fail(ex.Message);
        }
    }
}
