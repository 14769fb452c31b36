/*
 * Deletes a branch by id after confirming it exists, then publishes a local BranchDeletedEvent. A
 * missing branch yields a failed result, and in that case nothing is deleted and no event is
 * published.
 */
using FluentResults;
using Mediator;
using System;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Local;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs;

public class DeleteBranch : ICommandHandler<DeleteBranchCommand, Result<bool>> {
    private readonly IRepository<Branch, Guid> Repository;
    private readonly ILocalEventBus LocalEventBus;
    private readonly ICurrentTenant CurrentTenant;

    public DeleteBranch(
        IRepository<Branch, Guid> repository,
        ILocalEventBus localEventBus,
        ICurrentTenant currentTenant) {
        Repository = repository;
        LocalEventBus = localEventBus;
        CurrentTenant = currentTenant;
    }

    public async ValueTask<Result<bool>> Handle(DeleteBranchCommand command, CancellationToken cancellationToken) {
        // Without this check, a delete by predicate that matches nothing would still be followed
        // by the event and a true result.
        var exists = await Repository.AnyAsync(x => x.Id == command.BranchId, cancellationToken).ConfigureAwait(false);
        if (!exists) {
            return Result.Fail<bool>("Branch is not exists");
        }

        await Repository.DeleteAsync(x => x.Id == command.BranchId, cancellationToken: cancellationToken).ConfigureAwait(false);

        // The tenant id comes from the current request context, since the deleted entity is never
        // loaded here.
        await LocalEventBus
            .PublishAsync(new BranchDeletedEvent(command.BranchId, CurrentTenant.Id))
            .ConfigureAwait(false);

        return Result.Ok(true);
    }
}
