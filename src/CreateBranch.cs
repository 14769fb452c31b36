/*
 * Creates a branch: the mapper builds and checks the entity, the repository inserts it, and a
 * local BranchCreated event carrying the branch id and tenant is published before the DTO is
 * returned. If the mapper reports failure, nothing is inserted and no event is raised.
 */
using FluentResults;
using Mediator;
using Melteria.Shared.Common;
using System;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Guids;
using Volo.Abp.Users;
using Volo.Abp.Uow;

namespace Melteria.Pacs;

public class CreateBranch : ICommandHandler<CreateBranchDto, ResultDto<BranchDto>> {
    private readonly IRepository<Branch, Guid> Repository;
    private readonly IGuidGenerator GuidGenerator;
    private readonly ILocalEventBus LocalEventBus;
    private readonly ICurrentUser _currentUser;
    private readonly IUnitOfWorkManager _unitOfWorkManager;

    public CreateBranch(
        IRepository<Branch, Guid> repository, 
        IGuidGenerator guidGenerator, 
        ILocalEventBus localEventBus,
        ICurrentUser currentUser,
        IUnitOfWorkManager unitOfWorkManager) {
        Repository = repository;
        GuidGenerator = guidGenerator;
        LocalEventBus = localEventBus;
        _currentUser = currentUser;
        _unitOfWorkManager = unitOfWorkManager;
    }

    public async ValueTask<ResultDto<BranchDto>> Handle(CreateBranchDto command, CancellationToken cancellationToken) {
        // A client-supplied id is kept when present; only a missing id gets a generated one.
        var branch = Mapper.ToBranch(command, command.Id ?? GuidGenerator.Create());
        if(branch.IsFailed) {
            return Result.Fail<BranchDto>(branch.Errors).ToResultDto();
        }

        await Repository.InsertAsync(branch.Value, cancellationToken: cancellationToken).ConfigureAwait(false);

        // The event is published after the insert call completes, so its handlers see a branch
        // that has already been handed to the repository.
        await LocalEventBus
               .PublishAsync(new BranchCreated(branch.Value.Id, branch.Value.TenantId))
                       .ConfigureAwait(false);

        return Result.Ok(branch.Value.ToBranchDto()).ToResultDto();
    }
}
