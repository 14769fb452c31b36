/*
 * Returns every branch, unfiltered and unpaged, as a SelectTwoDto. Each one holds the branch Id as
 * its value and its Name as Text, and the list is wrapped in a successful Result.
 */
using Melteria.Masterdata.PagedResultToSelectTwo;
using Volo.Abp.Domain.Repositories;
using FluentResults;
using Mediator;
using Volo.Abp.Linq;

namespace Melteria.Pacs;

public class GetBranchesSelectTwoList(
    IRepository<Branch, Guid> Repository,
    IAsyncQueryableExecuter AsyncExecuter) : IQueryHandler<GetBranchesSelectTwoListQuery, Result<List<SelectTwoDto<Guid>>>>
{
    public async ValueTask<Result<List<SelectTwoDto<Guid>>>> Handle(
        GetBranchesSelectTwoListQuery query,
        CancellationToken cancellationToken)
    {
        var dbQuery = (await Repository.GetQueryableAsync().ConfigureAwait(false))
            .Select(x => new SelectTwoDto<Guid>(x.Id) { Text = x.Name });

        // The Result is always Ok. An empty table gives an empty list.
        var dbList = await AsyncExecuter.ToListAsync(dbQuery, cancellationToken).ConfigureAwait(false);

        return Result.Ok(dbList);
    }
}
