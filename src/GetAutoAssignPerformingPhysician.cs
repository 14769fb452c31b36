/*
 * Fetches one record through the manager and maps it to a DTO, passing the manager's errors
 * through when it fails. The result stays a plain Result; the app service converts it to a
 * ResultDto.
 */
using FluentResults;
using Mediator;
using System.Threading;
using System.Threading.Tasks;

namespace Melteria.Pacs;

public class GetAutoAssignPerformingPhysician : IQueryHandler<GetAutoAssignPerformingPhysicianQuery, Result<AutoAssignPerformingPhysicianDto>> {
    private readonly AutoAssignPerformingPhysicianManager Manager;

    public GetAutoAssignPerformingPhysician(AutoAssignPerformingPhysicianManager manager) {
        Manager = manager;
    }

    public async ValueTask<Result<AutoAssignPerformingPhysicianDto>> Handle(GetAutoAssignPerformingPhysicianQuery query, CancellationToken cancellationToken) {
        Result<AutoAssignPerformingPhysician> entity = await Manager.GetAsync(query.Id, cancellationToken).ConfigureAwait(false);
        if(entity.IsFailed) {
            // The errors are rewrapped because the failure must carry the DTO type rather than the
            // entity type.
            return Result.Fail<AutoAssignPerformingPhysicianDto>(entity.Errors);
        }

        return Result.Ok(entity.Value.ToAutoAssignPerformingPhysicianDto());
    }
}
