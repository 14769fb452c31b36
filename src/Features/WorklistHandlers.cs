/*
 * Keeps RIS orders and worklist studies in step. The order handler writes the order service that a
 * RIS order item describes, working inside the command's tenant so the lookup and the write both
 * hit that tenant's data, and returns the key the row is stored under. The notification handler
 * adds a "scheduled in RIS" log entry to each matching worklist study. Both work only through
 * repositories and call no save themselves.
 */
using FluentResults;
using Mediator;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;

namespace Melteria.Pacs.Features.Study.ChangeTransferStatus.v1;

/// <summary>Keeps the RIS order service under its order item id, in the order's tenant.</summary>
public class CreateOrUpdateOrder(IRepository<OrderService, Guid> orderRepository, ICurrentTenant currentTenant)
    : ICommandHandler<CreateOrUpdateOrderCommand, Result<OrderItemDto>>
{
    public async ValueTask<Result<OrderItemDto>> Handle(CreateOrUpdateOrderCommand command, CancellationToken cancellationToken)
    {
        var order = command.MiniOrder;
        // An empty id is rejected before any lookup, because it would become the entity's key; the
        // failure is returned, not thrown.
        if (order.OrderItemId == Guid.Empty)
        {
            return Result.Fail("The order item id is required.");
        }

        // The tenant switch lasts only for the using block, so both the find and the insert or
        // update run under command.TenantId.
        using (currentTenant.Change(command.TenantId))
        {
            var stored = await orderRepository.FindAsync(order.OrderItemId, cancellationToken: cancellationToken).ConfigureAwait(false);
            // The order item id is the key, so a second command with the same id updates the
            // stored row instead of adding another.
            var entity = stored ?? new OrderService(order.OrderItemId);
            // Every field is overwritten from the command, so a null in the command clears the
            // stored value.
            entity.OrderId = order.OrderId;
            entity.AccessionNumber = order.AccessionNumber;
            entity.ServiceName = order.ServiceName;
            entity.PerformingPhysicianUserId = order.PerformingPhysicianUserId;
            // A new entity is inserted and a found one updated; the repository's return value is
            // discarded because entity already holds the id.
            _ = stored == null
                ? await orderRepository.InsertAsync(entity, cancellationToken: cancellationToken).ConfigureAwait(false)
                : await orderRepository.UpdateAsync(entity, cancellationToken: cancellationToken).ConfigureAwait(false);
            return new OrderItemDto(entity.Id);
        }
    }
}

/// <summary>Logs on each worklist study of the accession numbers that RIS scheduled it.</summary>
public class NewStudyEventHandler(
    IRepository<Entities.Study, Guid> studyRepository,
    IRepository<Branch, Guid> branchRepository,
    ICurrentUser currentUser) : INotificationHandler<NewStudyEvent>
{
    public async ValueTask Handle(NewStudyEvent notification, CancellationToken cancellationToken)
    {
        // Only worklist items are taken whose accession number is contained in the notification's
        // AccessionNumber; when none match, nothing is logged.
        var studies = await studyRepository.GetListAsync(x => x.IsWorkListItem && notification.AccessionNumber.Contains(x.AccessionNumber),
            cancellationToken: cancellationToken).ConfigureAwait(false);
        foreach (var study in studies)
        {
            // GetAsync fails when a study's branch is missing, which stops the loop for the
            // remaining studies.
            var branch = await branchRepository.GetAsync(study.BranchId, cancellationToken: cancellationToken).ConfigureAwait(false);
            // The user name falls back to an empty string, and the display name is trimmed, so a
            // user with no name and surname gets an empty display name.
            study.AddLog(StudyLog.Create(study.Id, currentUser.Id, currentUser.UserName ?? string.Empty, $"{currentUser.Name} {currentUser.SurName}".Trim(),
                StudyActionType.NewStudyReceived, "Scheduled in RIS", DateTime.UtcNow, branch.Name, study.Priority, study.StudyStatus));
        }
    }
}
