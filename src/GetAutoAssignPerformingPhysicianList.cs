/*
 * Builds a filtered, sorted, paged query over the stored records and returns one page of DTOs
 * together with the total number of matches. Filtering, ordering and paging are composed on the
 * queryable before it is executed, so only the requested page is materialized.
 */
using Mediator;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;

namespace Melteria.Pacs;

public class GetAutoAssignPerformingPhysicianList : IQueryHandler<GetAutoAssignPerformingPhysicianListQuery, PagedResultDto<AutoAssignPerformingPhysicianDto>> {
    private readonly IRepository<AutoAssignPerformingPhysician, Guid> Repository;
    private readonly IAsyncQueryableExecuter AsyncExecuter;

    public GetAutoAssignPerformingPhysicianList(
        IRepository<AutoAssignPerformingPhysician, Guid> repository,
        IAsyncQueryableExecuter asyncExecuter) {
        Repository = repository;
        AsyncExecuter = asyncExecuter;
    }

    public async ValueTask<PagedResultDto<AutoAssignPerformingPhysicianDto>> Handle(GetAutoAssignPerformingPhysicianListQuery query, CancellationToken cancellationToken) {
        // Starts as an empty page with a total of zero, which is what is returned if the list call
        // yields null.
        PagedResultDto<AutoAssignPerformingPhysicianDto> returnVal = new(0, []);
        var dbQuery = await Repository.GetQueryableAsync().ConfigureAwait(false);

        // Each filter applies only when its value is supplied; with none supplied, every record
        // matches.
        dbQuery = dbQuery
            .WhereIf(query.BranchId.HasValue, x => x.BranchId == query.BranchId!.Value)
            .WhereIf(query.ModalityGroupId.HasValue, x => x.ModalityGroupId == query.ModalityGroupId!.Value)
            .WhereIf(query.DayOfWeek.HasValue, x => x.DayOfWeek == query.DayOfWeek!.Value);

        // With no sort text, the newest records come first by CreationTime; otherwise the caller's
        // Sorting string is applied as given, and the second OrderByIf does nothing in the first
        // case.
        if (string.IsNullOrWhiteSpace(query.Sorting)) { 
            dbQuery = dbQuery.OrderByIf(string.IsNullOrWhiteSpace(query.Sorting), "CreationTime DESC");
        } 
        dbQuery = dbQuery.OrderByIf(!string.IsNullOrWhiteSpace(query.Sorting), query.Sorting!);

        // The count is taken before PageBy, so it covers all filtered rows: with 45 matches,
        // SkipCount 20 and MaxResultCount 10, totalCount is 45 and rows 21 to 30 are returned.
        var totalCount = await AsyncExecuter.LongCountAsync(dbQuery, cancellationToken).ConfigureAwait(false);
        dbQuery = dbQuery.PageBy(query.SkipCount, query.MaxResultCount);

        var getList = await AsyncExecuter.ToListAsync(dbQuery, cancellationToken).ConfigureAwait(false);
        if (getList != null) {
            returnVal = new PagedResultDto<AutoAssignPerformingPhysicianDto>(
                totalCount,
                [.. getList.Select(x => x.ToAutoAssignPerformingPhysicianDto()).ToImmutableList()]
                );
        }
        return returnVal;
    }
}
