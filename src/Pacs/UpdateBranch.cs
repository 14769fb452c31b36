/*
 * Applies a partial update to a stored branch. It loads the branch by id, overwrites only the
 * fields the command supplies and saves it. It then publishes a BranchUpdated event with the
 * branch's id and tenant, and returns the mapped DTO as a success.
 */
using FluentResults;
using Melteria.Shared.Common;
using Mediator;
using Microsoft.Extensions.Http;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Local;

namespace Melteria.Pacs.Pacs;


public class UpdateBranch(IRepository<Branch, Guid> repository, ILocalEventBus localEventBus) : ICommandHandler<UpdateBranchDto, ResultDto<BranchDto>>
{
    private readonly IRepository<Branch, Guid> Repository = repository;
    private readonly ILocalEventBus LocalEventBus = localEventBus;

    public async ValueTask<ResultDto<BranchDto>> Handle(UpdateBranchDto command, CancellationToken cancellationToken)
    {
        var entity = await Repository.GetAsync(x => x.Id == command.Id).ConfigureAwait(false);

        // Only null means keep the stored value; an empty string is not null and replaces it.
        entity.Name = command.Name ?? entity.Name;
        entity.SendingAeTitle = command.SendingAETitle ?? entity.SendingAeTitle;
        entity.Code = command.Code ?? entity.Code;
        entity.BranchLocalIpDns = command.BranchLocalIpDns ?? entity.BranchLocalIpDns;
        if (command.PacsRouterRealIP != null)
        {
            // Null leaves the router address as it is, and blank or whitespace clears it to null.
            // Anything else is stored trimmed, so "  a  " becomes "a".
            entity.PacsRouterRealIP = string.IsNullOrWhiteSpace(command.PacsRouterRealIP) ? null : command.PacsRouterRealIP.Trim();
        }
        await Repository.UpdateAsync(entity).ConfigureAwait(false);
        await LocalEventBus.PublishAsync(new BranchUpdated(entity.Id, entity.TenantId)).ConfigureAwait(false);
        return Result.Ok(Mapper.ToBranchDto(entity)).ToResultDto();
    }
}
