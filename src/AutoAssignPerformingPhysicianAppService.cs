/*
 * Exposes create, read, list, update and delete for auto-assign performing physician records by
 * forwarding each call to the mediator, which routes it to the matching handler. Create, update
 * and list DTOs are sent as the messages themselves, while get and delete wrap the id in a query
 * or command. No call passes a caller's cancellation token through.
 */
using Mediator;
using Melteria.Shared.Common;
using System;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;

namespace Melteria.Pacs;

public class AutoAssignPerformingPhysicianAppService : PacsAppService, IAutoAssignPerformingPhysicianAppService {
    private readonly IMediator Mediator;

    public AutoAssignPerformingPhysicianAppService(IMediator mediator) {
        Mediator = mediator;
    }

    public async Task<ResultDto<AutoAssignPerformingPhysicianDto>> CreateAsync(CreateAutoAssignPerformingPhysicianDto input) {
        return await Mediator.Send(input, CancellationToken.None).ConfigureAwait(false);
    }

    public async Task<ResultDto<bool>> DeleteAsync(Guid id) {
        // Delete and get handlers return a plain Result, so ToResultDto is applied here; create
        // and update handlers already return a ResultDto.
        return (await Mediator.Send(new DeleteAutoAssignPerformingPhysicianCommand(id), CancellationToken.None).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto<AutoAssignPerformingPhysicianDto>> GetAsync(Guid id) {
        return (await Mediator.Send(new GetAutoAssignPerformingPhysicianQuery(id), CancellationToken.None).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<PagedResultDto<AutoAssignPerformingPhysicianDto>> GetListAsync(GetAutoAssignPerformingPhysicianListQuery input) {
        return await Mediator.Send(input, CancellationToken.None).ConfigureAwait(false);
    }

    public async Task<ResultDto<AutoAssignPerformingPhysicianDto>> UpdateAsync(UpdateAutoAssignPerformingPhysicianDto input) {
        return await Mediator.Send(input, CancellationToken.None).ConfigureAwait(false);
    }
}
