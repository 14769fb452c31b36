/*
 * Deletes a study by id after confirming it exists, then publishes a StudyDeletedEvent carrying
 * the current tenant id once the unit of work completes. A missing study yields a failed result
 * instead.
 */
using FluentResults;
using Mediator;
using Melteria.Pacs.Localization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Local;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs;

public class DeleteStudy(IRepository<Study, Guid> repository, ILocalEventBus localEventBus,
        ICurrentTenant currentTenant) 
    : ICommandHandler<DeleteStudyCommand, Result<bool>>
{
    private readonly IRepository<Study, Guid> Repository = repository;
    private readonly ILocalEventBus LocalEventBus = localEventBus;
    private readonly ICurrentTenant CurrentTenant = currentTenant;

    public async ValueTask<Result<bool>> Handle(DeleteStudyCommand command, CancellationToken cancellationToken)
    {
        // Checked first, so an unknown id returns a failure and publishes no event.
        var exists=await Repository.AnyAsync(x => x.Id == command.StudyId, cancellationToken).ConfigureAwait(false);
        if (!exists)
        {
            return Result.Fail<bool>("Study is not exists");
        }
        await Repository.DeleteAsync(x => x.Id == command.StudyId, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Because the event is deferred, handlers receive it only if the delete commits.
        await LocalEventBus.PublishAsync(new StudyDeletedEvent(command.StudyId,CurrentTenant.Id)
           , onUnitOfWorkComplete: true).ConfigureAwait(false);
        return Result.Ok(true);
    }
}
