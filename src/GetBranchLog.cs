/*
 * Answers a paged query for one branch's log entries. It reads branches without change tracking
 * and keeps the branch whose Id matches. It then flattens that branch's Logs, orders them and
 * counts the whole set. Finally it loads one page and maps each entry to BranchLogDto.
 */
using System.Collections.Immutable;
using Volo.Abp.Domain.Repositories;
using Mediator;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Linq;

namespace Melteria.Pacs;

public class GetBranchLog(
    IReadOnlyRepository<Branch, Guid> Repository,
    IAsyncQueryableExecuter AsyncExecuter) : IQueryHandler<GetBranchLogQuery, PagedResultDto<BranchLogDto>>
{
    public async ValueTask<PagedResultDto<BranchLogDto>> Handle(
        GetBranchLogQuery query,
        CancellationToken cancellationToken)
    {
        // Tracking is off only while this using block is open. Returning from inside the block
        // still disposes the scope.
        using (Repository.DisableTracking())
        {
            var dbQuery = (await Repository.GetQueryableAsync().ConfigureAwait(false))
                .Where(x => x.Id == query.BranchId)
                .SelectMany(x => x.Logs);

            // With blank Sorting, entries come newest first by CreationTime. Otherwise the second
            // OrderByIf applies the caller's Sorting string, because each call acts only when its
            // condition holds.
            if (string.IsNullOrWhiteSpace(query.Sorting))
            {
                dbQuery = dbQuery
                    .OrderByIf(
                        string.IsNullOrWhiteSpace(query.Sorting),
                        "CreationTime DESC");
            }

            dbQuery = dbQuery
                .OrderByIf(
                   !string.IsNullOrWhiteSpace(query.Sorting),
                   query.Sorting);

            // The count is taken before PageBy, so TotalCount covers every entry. For example, 45
            // entries with SkipCount 40 and MaxResultCount 10 give TotalCount 45 and 5 items.
            var TotalCount = await AsyncExecuter.LongCountAsync(dbQuery, cancellationToken).ConfigureAwait(false);

            dbQuery = dbQuery.PageBy(query.SkipCount, query.MaxResultCount);

            var dbList = await AsyncExecuter
                .ToListAsync(dbQuery, cancellationToken)
                .ConfigureAwait(false);

            return new PagedResultDto<BranchLogDto>(
                    totalCount: TotalCount,
                    dbList.Select(x => x.ToBranchLogDto()).ToImmutableList());
        }
    }
}
