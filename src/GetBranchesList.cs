/*
 * Lists branches one page at a time. Optional Code, Name and sending AE title filters narrow the
 * query, and then an ordering is applied. The full match count is taken, and only then is one page
 * loaded and mapped to BranchDto.
 */
using System.Collections.Immutable;
using Mediator;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using System.Threading.Tasks;

namespace Melteria.Pacs;

public class GetBranchesList(
    IRepository<Branch, Guid> Repository,
    IAsyncQueryableExecuter AsyncExecuter) : IQueryHandler<GetBranchesListQuery, PagedResultDto<BranchDto>>
{
    public async ValueTask<PagedResultDto<BranchDto>> Handle(
        GetBranchesListQuery query,
        CancellationToken cancellationToken)
    {
        // This fallback holds a zero total and an empty list. It is returned only if the loaded
        // list is null.
        var returnVal = new PagedResultDto<BranchDto>(0, []);

        var dbQuery = await Repository.GetQueryableAsync().ConfigureAwait(false);
        // A filter applies only when its query field is not blank. It matches when the trimmed,
        // lower-cased column contains the trimmed, lower-cased text. For example, a Name of " Main
        // " matches a branch named "MAINSTREET".
        dbQuery = dbQuery
           .WhereIf(
           !string.IsNullOrWhiteSpace(query.Code),
           x =>
            (x.Code.ToLower().Trim().Contains(query.Code.ToLower().Trim())))
           .WhereIf(
           !string.IsNullOrWhiteSpace(query.Name),
           x =>
            (x.Name.ToLower().Trim().Contains(query.Name.ToLower().Trim())))
           .WhereIf(
           !string.IsNullOrWhiteSpace(query.SendingAETitle),
           x =>
            (x.SendingAeTitle.ToLower().Trim().Contains(query.SendingAETitle.ToLower().Trim())));

        // Blank Sorting falls back to newest CreationTime first. A given Sorting string is applied
        // instead by the OrderByIf that follows.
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

        // The count is taken before paging, so it covers every filtered branch and not just the
        // returned page.
        var TotalCount = await AsyncExecuter.LongCountAsync(dbQuery, cancellationToken).ConfigureAwait(false);

        dbQuery = dbQuery.PageBy(query.SkipCount, query.MaxResultCount);

        var branches = await AsyncExecuter
            .ToListAsync(dbQuery, cancellationToken)
            .ConfigureAwait(false);

        if (branches is not null)
        {
            returnVal = new PagedResultDto<BranchDto>(
                totalCount: TotalCount,
                branches.Select(x => x.ToBranchDto()).ToImmutableList());
        }

        return returnVal;
    }
}
