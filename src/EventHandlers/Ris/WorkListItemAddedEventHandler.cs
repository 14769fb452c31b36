/*
 * Turns a RIS worklist event into PACS records: studies for the event's accession numbers are
 * created or updated, then each order service in the event is created or updated. Under the
 * event's tenant and user, the handler first queries the managed cache settings and sends one
 * batch command for all studies. It then sends an update command for each returned study that has
 * pending operations, publishes a NewStudyEvent, and finally sends one command per order. Failures
 * of the cache query, the study batch or a single order are logged as warnings and the handler
 * carries on. The correlation id created with the instance tags those warnings and goes into the
 * study commands.
 */
using FluentResults;
using Mediator;
using Melteria.Pacs.Domain;
using Melteria.Pacs.Domain.Shared;
using Melteria.Pacs.DistributedEventArgs;
using Melteria.Pacs.Entities;
using Melteria.Pacs;
using Melteria.Pacs.Features.Study.ChangeTransferStatus.v1;
using Melteria.Pacs.Features.Study.ChangeTransferStatus.v1.Events.Batched;
using Melteria.Shared.Application.Queries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melteria.Pacs.Services;
using Melteria.Pacs.Services.Interfaces;
using Melteria.UserManagement.Users;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Settings;
using Volo.Abp.Uow;

namespace Melteria.Pacs.EventHandlers.Ris;

public class WorkListItemAddedEventHandler(
        IMediator mediator,
        ILogger<OrthancEventHandler> logger,
        IUnitOfWorkManager unitOfWorkManager,
        ICurrentTenant currentTenant,
        ITenantStore tenantStore,
        IAbpLazyServiceProvider lazyServiceProvider) : IDistributedEventHandler<WorkListItemAddedDistributedEventEto>, ITransientDependency
{
    private readonly IMediator Mediator = mediator;
    private readonly ILogger<OrthancEventHandler> Logger = logger;
    private readonly IUnitOfWorkManager UnitOfWorkManager = unitOfWorkManager;
    private readonly ICurrentTenant CurrentTenant = currentTenant;
    private ICurrentPrincipalAccessor CurrentPrincipalAccessor => lazyServiceProvider.LazyGetRequiredService<ICurrentPrincipalAccessor>();
    private readonly ITenantStore TenantStore = tenantStore;
    /// <summary>
    /// Created once per handler instance and passed into the study commands as well as the warning
    /// logs.
    /// </summary>
    private readonly string _correlationId = Guid.NewGuid().ToString();

    public async Task HandleEventAsync(WorkListItemAddedDistributedEventEto eventData)
    {
        // A null TenantId is looked up as Guid.Empty; an unknown tenant gives null and the host
        // context.
        var tenant = await TenantStore.FindAsync(eventData.TenantId ?? Guid.Empty).ConfigureAwait(false);
        using (CurrentTenant.Change(tenant?.Id))
        using (CurrentPrincipalAccessor.Change(eventData.CurrentUser.Id, eventData.CurrentUser.UserName))
        {
            // A failed query does not stop the handler; it is only logged.
            var managedCacheSettingsListResult = await Mediator.Send(new GetManagedCacheSettingListQuery(GetDicomNodeStatusQuery.CachePrefix)).ConfigureAwait(false);
            if (managedCacheSettingsListResult.IsFailed)
            {
                Logger.LogWarning("[{CorrelationId}] Could not get cache settings; will proceed without cache reset hints. Errors: {Errors}", _correlationId, string.Join(" | ", managedCacheSettingsListResult.Errors.Select(e => e.Message)));
            }

            {
                // Keyed by StudyId so each study gets at most one change operation.
                var studiesUpdated = new Dictionary<Guid, StudyChangeOperationDto>();

                var accessionTransferStatuses = new List<AccessionTransferStatusDto>();
                // A null Studies list compares as false here, so the whole study block is skipped
                // and only orders are processed.
                if (eventData.Studies?.Count() > 0)
                {
                    foreach (var mini in eventData.Studies)
                    {
                        // The same transfer status id is passed for both status values of each
                        // accession number.
                        accessionTransferStatuses.Add(new AccessionTransferStatusDto(mini.AccessionNumber, mini.OrthancTransferStatus.Id, mini.OrthancTransferStatus.Id));
                    }

                    // The command gets both the accession-status list and a per-study DTO list,
                    // built from the same event entries in the same order.
                    var createStudyCommand = new CreateOrUpdateStudyByAccessionNumberCommand(accessionTransferStatuses, _correlationId)
                    {
                        Studies = eventData.Studies.Select(x => new CreateOrUpdateStudyByAccessionNumberDto
                        {
                            Accession = x.AccessionNumber,
                            DeletedOrthancStudies =
                            [
                                .. x.DeletedOrthancStudies
                                    ?.Select(x => new OrthancStudyDeletedDto(x.OrthancStudyId, x.DateTime, x.Reason)) ?? [],
                            ],
                            OrderDateTime = x.OrderDateTime,
                            OrderId = x.OrderId,
                            ScheduleDateTime = x.ScheduleDateTime,
                            StudyDate = x.StudyDate,
                            StudyTime = x.StudyTime,
                            StudyModality = x.StudyModality,
                            StudyDescription = x.StudyDescription,
                            UpdateStatusTo = x.OrthancTransferStatus,


                        }).ToList(),

                    };
                    var studiesCreatedResult = await Mediator.Send(createStudyCommand).ConfigureAwait(false);

                    // A failed result is logged and gives no studies, so the orders below are still
                    // processed. Keying the dictionary by StudyId means a study returned twice
                    // appears only once.
                    if (studiesCreatedResult.IsFailed)
                    {
                        Logger.LogWarning("[{CorrelationId}] Could not create or update studies. Errors: {Errors}", _correlationId, string.Join(" | ", studiesCreatedResult.Errors.Select(e => e.Message)));
                    }
                    foreach (var study in studiesCreatedResult.ValueOrDefault ?? [])
                    {
                        studiesUpdated[study.StudyId] = new StudyChangeOperationDto(study.StudyId, study.AccessionNumber);
                    }

                    // An update command is sent only for a study whose change operation has
                    // pending operations, one study per command, and its result is not checked.
                    foreach (var studyChangeOperationDto in studiesUpdated.Values)
                    {
                        if (studyChangeOperationDto.PendingChangeOperations.Count != 0)
                        {
                            var studiesUpdatedResult = await Mediator.Send(new UpdateStudiesOperationCommand([studyChangeOperationDto], _correlationId)).ConfigureAwait(false);

                        }
                    }

                    // Published with every accession number in the command, whether or not the
                    // create-or-update call succeeded.
                    await Mediator.Publish(new NewStudyEvent()
                    {
                        AccessionNumber = createStudyCommand.Studies.Select(x => x.Accession).ToList()
                    });

                    Logger.LogInformation(
                        "üì•Ô∏è Workflow entries created for {StudyCount} studies: [{AccessionNumbers}]",
                        createStudyCommand.Studies.Count(),
                        string.Join(", ", createStudyCommand.Studies.Select(x => x.Accession))
                    );
                }

                // A null order list is treated as empty. Each order is sent separately, so one
                // failed order does not stop the rest.
                foreach (var miniOrder in eventData.OrderServices ?? [])
                {
                    var orderAddResult = await Mediator.Send(new CreateOrUpdateOrderCommand()
                    {
                        MiniOrder = miniOrder,
                        TenantId = eventData.TenantId,
                        UserId = eventData.CurrentUser.Id,
                    });

                    if (orderAddResult.IsFailed)
                    {
                        Logger.LogWarning("[{CorrelationId}] Could not create or update order. Errors: {Errors}", _correlationId, string.Join(" | ", orderAddResult.Errors.Select(e => e.Message)));
                    }
                    else
                    {
                        // ValueOrDefault is read only on the success branch.
                        Logger.LogInformation(
                              "üÜï+ Order created (ID: {OrderId})",
                              orderAddResult.ValueOrDefault.OrderItemId
                            );
                    }
                }

                // Logs the whole event last, after both studies and orders have been handled.
                Logger.LogInformation("[{CorrelationId}] << eventData:{eventData}", _correlationId, eventData);
            }
        }
    }
}
