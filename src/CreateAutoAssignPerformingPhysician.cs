/*
 * Handles a create request by giving it a new id, letting the manager build and store the entity,
 * and mapping the stored entity to a DTO. A failed manager result is passed on with its errors
 * rather than thrown.
 */
using FluentResults;
using Mediator;
using Melteria.Shared.Common;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Guids;

namespace Melteria.Pacs;

public class CreateAutoAssignPerformingPhysician : ICommandHandler<CreateAutoAssignPerformingPhysicianDto, ResultDto<AutoAssignPerformingPhysicianDto>> {
    private readonly AutoAssignPerformingPhysicianManager Manager;
    private readonly IGuidGenerator GuidGenerator;

    public CreateAutoAssignPerformingPhysician(
        AutoAssignPerformingPhysicianManager manager,
        IGuidGenerator guidGenerator) {
        Manager = manager;
        GuidGenerator = guidGenerator;
    }

    public async ValueTask<ResultDto<AutoAssignPerformingPhysicianDto>> Handle(CreateAutoAssignPerformingPhysicianDto command, CancellationToken cancellationToken) {
        // The id is made here rather than by the client, using the application's Guid generator.
        AutoAssignPerformingPhysicianArgs args = AutoAssignPerformingPhysicianMapper.ToArgs(command, GuidGenerator.Create());
        
        Result<AutoAssignPerformingPhysician> result = await Manager.CreateAsync(args, cancellationToken).ConfigureAwait(false);
        if (result.IsFailed) {
            // Errors are copied into a failed Result of the DTO type because a Result of the
            // entity type cannot be returned as it is.
            return Result.Fail<AutoAssignPerformingPhysicianDto>(result.Errors).ToResultDto();
        }

        return Result.Ok(result.Value.ToAutoAssignPerformingPhysicianDto()).ToResultDto();
    }
}
