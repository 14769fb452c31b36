/*
 * Handles an update by mapping the DTO to manager arguments, letting the manager change the stored
 * record, and returning that record as a DTO, with the manager's errors passed through as a failed
 * result.
 */
using FluentResults;
using Mediator;
using Melteria.Shared.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Melteria.Pacs;

public class UpdateAutoAssignPerformingPhysician : ICommandHandler<UpdateAutoAssignPerformingPhysicianDto, ResultDto<AutoAssignPerformingPhysicianDto>> {
    private readonly AutoAssignPerformingPhysicianManager Manager;

    public UpdateAutoAssignPerformingPhysician(AutoAssignPerformingPhysicianManager manager) {
        Manager = manager;
    }

    public async ValueTask<ResultDto<AutoAssignPerformingPhysicianDto>> Handle(UpdateAutoAssignPerformingPhysicianDto command, CancellationToken cancellationToken) {
        AutoAssignPerformingPhysicianArgs args = AutoAssignPerformingPhysicianMapper.ToArgs(command);

        // The id is given both inside args and as its own argument; both come from command.Id, so
        // they always agree.
        Result<AutoAssignPerformingPhysician> result = await Manager.UpdateAsync(command.Id, args, cancellationToken).ConfigureAwait(false);
        if (result.IsFailed) {
            return Result.Fail<AutoAssignPerformingPhysicianDto>(result.Errors).ToResultDto();
        }

        return Result.Ok(result.Value.ToAutoAssignPerformingPhysicianDto()).ToResultDto();
    }
}
