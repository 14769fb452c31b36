/*
 * When RIS assigns a performing physician to an order, this handler makes that user the primary
 * assignee on each study carrying one of the order's accession numbers. It only does so when the
 * tenant setting Ris.AutoAssignStudyToOrderPerformer parses as true. The checks on the event
 * itself run first. Then the tenant and user scopes are entered and the setting is read. Only
 * after that are the studies loaded and updated inside a new non-transactional unit of work.
 */
using Melteria.Pacs.Domain;
using Melteria.Pacs.DistributedEventArgs;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Settings;
using Volo.Abp.Uow;

namespace Melteria.Pacs.EventHandlers.Ris;

public class OrderServicePerformerAssignedEventHandler(
    IRepository<Study, Guid> studyRepository,
    ILogger<OrderServicePerformerAssignedEventHandler> logger,
    IUnitOfWorkManager unitOfWorkManager,
    ICurrentTenant currentTenant,
    ITenantStore tenantStore,
    IAbpLazyServiceProvider lazyServiceProvider)
    : IDistributedEventHandler<OrderServicePerformerAssignedDistributedEventEto>, ITransientDependency
{
    private readonly IRepository<Study, Guid> StudyRepository = studyRepository;
    private readonly ILogger<OrderServicePerformerAssignedEventHandler> Logger = logger;
    private readonly IUnitOfWorkManager UnitOfWorkManager = unitOfWorkManager;
    private readonly ICurrentTenant CurrentTenant = currentTenant;
    private readonly ITenantStore TenantStore = tenantStore;
    private readonly IAbpLazyServiceProvider LazyServiceProvider = lazyServiceProvider;

    private ICurrentPrincipalAccessor CurrentPrincipalAccessor =>
        LazyServiceProvider.LazyGetRequiredService<ICurrentPrincipalAccessor>();

    public async Task HandleEventAsync(OrderServicePerformerAssignedDistributedEventEto eventData)
    {
        // With no performer id there is nothing to assign, so the event is dropped before any
        // lookup.
        if (eventData.PerformingPhysicianUserId is not { } performerUserId)
        {
            return;
        }

        // Blank entries and duplicates are removed and a null list becomes empty; for example,
        // ["A1", " ", "A1"] yields ["A1"].
        var accessionNumbers = eventData.AccessionNumbers?
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct()
            .ToList() ?? [];

        if (accessionNumbers.Count == 0)
        {
            return;
        }

        var tenant = await TenantStore.FindAsync(eventData.TenantId ?? Guid.Empty).ConfigureAwait(false);
        using (CurrentTenant.Change(tenant?.Id))
        using (CurrentPrincipalAccessor.Change(eventData.CurrentUser.Id, eventData.CurrentUser.UserName))
        {
            // Read inside the tenant scope so that a tenant-level value of the setting applies.
            var autoAssign = await LazyServiceProvider
                .LazyGetRequiredService<ISettingProvider>()
                .GetOrNullAsync("Ris.AutoAssignStudyToOrderPerformer")
                .ConfigureAwait(false);

            // bool.TryParse ignores case, so "True" enables the assignment; a missing setting
            // (null) or any other text fails to parse and ends the handler.
            if (!bool.TryParse(autoAssign, out var enabled) || !enabled)
            {
                return;
            }

            // Non-transactional, so the UpdateAsync calls are not wrapped in one database
            // transaction. Returning early below disposes the unit without CompleteAsync.
            using var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: false);

            var studies = await StudyRepository
                .GetListAsync(
                    x => accessionNumbers.Contains(x.AccessionNumber),
                    cancellationToken: default)
                .ConfigureAwait(false);

            if (studies.Count == 0)
            {
                Logger.LogWarning(
                    "No studies found for order service {OrderServiceId}; performer assignment skipped",
                    eventData.OrderServiceId);
                return;
            }

            foreach (var study in studies)
            {
                // Studies already assigned to this performer are skipped and not saved again.
                if (study.AssignedUserId == performerUserId)
                {
                    continue;
                }

                // Only the primary assignee changes; the second and third assigned users are
                // passed back unchanged.
                study.AssignToUser(
                    performerUserId,
                    study.SecondAssignedUserId,
                    study.ThirdAssignedUserId,
                    Guid.Empty);

                await StudyRepository.UpdateAsync(study, cancellationToken: default).ConfigureAwait(false);
            }

            await uow.CompleteAsync().ConfigureAwait(false);
            // StudyCount is the number of studies found, including any skipped because they
            // already had this performer.
            Logger.LogInformation(
                "Assigned performer {PerformerUserId} to {StudyCount} studies for order service {OrderServiceId}",
                performerUserId,
                studies.Count,
                eventData.OrderServiceId);
        }
    }
}
