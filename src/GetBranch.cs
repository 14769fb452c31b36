/*
 * Looks up a branch through the entity cache instead of the repository and maps it to a DTO; a
 * null from the cache becomes a failed result with a not-found message.
 */
using FluentResults;
using Mediator;
using System;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Entities.Caching;

namespace Melteria.Pacs;

public class GetBranch : IQueryHandler<GetBranchQuery, Result<BranchDto>> {
    private readonly IEntityCache<Branch, Guid> BranchCache;

    public GetBranch(IEntityCache<Branch, Guid> branchCache ) {
        BranchCache = branchCache;
    }

    public async ValueTask<Result<BranchDto>> Handle(GetBranchQuery query, CancellationToken cancellationToken) {
        var entity = await BranchCache.FindAsync(query.BranchId).ConfigureAwait(false);
        if(entity is null) {
            return Result.Fail<BranchDto>("Branch not exists");
        }

        return Result.Ok(entity.ToBranchDto());
    }
}
