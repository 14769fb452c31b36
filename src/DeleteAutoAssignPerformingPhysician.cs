/*
 * Handles a delete command by passing the id to the manager and returning its result unchanged, so
 * the handling of a missing record and the success value both come from the manager.
 */
using FluentResults;
using Mediator;
using System.Threading;
using System.Threading.Tasks;

namespace Melteria.Pacs;

public class DeleteAutoAssignPerformingPhysician : ICommandHandler<DeleteAutoAssignPerformingPhysicianCommand, Result<bool>> {
    private readonly AutoAssignPerformingPhysicianManager Manager;

    public DeleteAutoAssignPerformingPhysician(AutoAssignPerformingPhysicianManager manager) {
        Manager = manager;
    }

    public async ValueTask<Result<bool>> Handle(DeleteAutoAssignPerformingPhysicianCommand command, CancellationToken cancellationToken) {
        return await Manager.DeleteAsync(command.Id, cancellationToken).ConfigureAwait(false);
    }
}
