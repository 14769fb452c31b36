/*
 * Fetches the filters of the requested type that UserFilterManager returns for the signed-in user,
 * sorts them, and maps each one to a SavedFilterDto. Failures come back through the Result rather
 * than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Mediator;
using Melteria.Pacs.Application.Contracts.Filters;
using Melteria.Pacs.Domain.Filters;
using Volo.Abp.Users;

namespace Melteria.Pacs.Application.Filters;

/// <summary>
/// Handler for getting saved filters.
/// </summary>
public class GetSavedFiltersQueryHandler(
    UserFilterManager userFilterManager,
    ICurrentUser currentUser) : IQueryHandler<GetSavedFiltersQuery, Result<List<SavedFilterDto>>>
{
    public async ValueTask<Result<List<SavedFilterDto>>> Handle(GetSavedFiltersQuery query, CancellationToken cancellationToken)
    {
        try
        {
            var userId = currentUser.GetId();
            var filters = await userFilterManager.GetFiltersAsync(userId, query.FilterType).ConfigureAwait(false);

            // Filters are sorted by name first, and IsDefault only orders filters that share a
            // name, putting the default one first. For "B" (default) and "A" the list is A, B.
            var dtos = filters
                .OrderBy(f => f.FilterName)
                .ThenByDescending(f => f.IsDefault)
                .Select(f => new SavedFilterDto(
                    f.Id,
                    f.FilterName,
                    f.FilterParameters,
                    f.IsDefault,
                    f.CreationTime,
                    currentUser.UserName ?? "Unknown User"
                ))
                .ToList();

            return Result.Ok(dtos);
        }
        catch (Exception ex)
        {
            return Result.Fail(ex.Message);
        }
    }
}
