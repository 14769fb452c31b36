/*
 * Moves a study to another branch and announces the move on the local event bus. The study comes
 * from the repository and the branch from the entity cache. Both lookups run before either result
 * is checked, and the study is changed and the event published only when both exist.
 */
using FluentResults;

using Mediator;

using Melteria.Pacs.Entities;

using System.Threading;
using System.Threading.Tasks;

using Volo.Abp.Domain.Entities.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Local;

namespace Melteria.Pacs
{
    public class ChangeBranch : ICommandHandler<ChangeBranchCommand, Result<bool>>
    {
        private readonly IRepository<Study, Guid> Repository;
        private readonly IEntityCache<Branch, Guid> BranchCache;
        private readonly ILocalEventBus LocalEventBus;

        public ChangeBranch(ILocalEventBus localEventBus, IEntityCache<Branch, Guid> branchCache
            , IRepository<Study, Guid> repository)
        {
            LocalEventBus = localEventBus;
            BranchCache = branchCache;
            Repository = repository;
        }

        public async ValueTask<Result<bool>> Handle(ChangeBranchCommand command, CancellationToken cancellationToken)
        {
            var study = await Repository.FirstOrDefaultAsync(x => x.Id == command.studyId, cancellationToken).ConfigureAwait(false);
            // The branch is read through IEntityCache rather than a repository, so repeated
            // lookups of the same branch can be served from the cache.
            var branch = await BranchCache.FindAsync(command.branchId).ConfigureAwait(false);

            if (study == null)
            {
                return Result.Fail<bool>("study is not exists");
            }

            if (branch == null)
            {
                return Result.Fail<bool>("branch is not exists");
            }


            study.SetBranch(command.branchId);
            // The event carries the TenantId of the cached branch, not a tenant taken from the
            // current user.
            await LocalEventBus.PublishAsync(new StudyBranchChanged(
                command.studyId, command.branchId, branch.TenantId
            )).ConfigureAwait(false);

            return Result.Ok(true);
        }
    }
}
