/*
 * Marks a PACS study as cancelled when RIS cancels its worklist entry. Under the event's tenant
 * and user, inside a new transactional unit of work, the handler looks up the study with the
 * event's accession number. If the study exists and its workflow state is not already Cancelled, a
 * ChangeStudyTransferStatusCommand is sent through the mediator. The command's outcome is only
 * logged, with the instance's correlation id, and the unit of work is completed in every case that
 * does not throw.
 */
using Mediator;
using Melteria.Pacs.Domain;
using Melteria.Pacs.Domain.Shared;
using Melteria.Pacs.DistributedEventArgs;
using Melteria.Pacs.Helpers;
using Melteria.Pacs.Services;
using Melteria.Pacs.Services.Interfaces;
using Melteria.UserManagement.Users;
using Microsoft.Extensions.Logging;
using FluentResults;
using Melteria.Pacs.Features.Study.ChangeTransferStatus.v1;

using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;

namespace Melteria.Pacs.EventHandlers.Ris;

public class WorkListItemCancelledEventHandler(
        IMediator mediator,
        ILogger<WorkListItemCancelledEventHandler> logger,
        IUnitOfWorkManager unitOfWorkManager,
        ICurrentTenant currentTenant,
        ITenantStore tenantStore,
        IAbpLazyServiceProvider lazyServiceProvider,
        IRepository<Study, Guid> repository) : IDistributedEventHandler<OrderServiceWorklistCancelledDistributedEventEto>, ITransientDependency
{
    private readonly IMediator Mediator = mediator;
    private readonly ILogger<WorkListItemCancelledEventHandler> Logger = logger;
    private readonly IUnitOfWorkManager UnitOfWorkManager = unitOfWorkManager;
    private readonly ICurrentTenant CurrentTenant = currentTenant;
    private readonly ITenantStore TenantStore = tenantStore;
    private readonly IRepository<Study, Guid> Repository = repository;
    /// <summary>
    /// Created once per handler instance and written into both outcome logs.
    /// </summary>
    private readonly string _correlationId = Guid.NewGuid().ToString();
    private ICurrentPrincipalAccessor CurrentPrincipalAccessor => lazyServiceProvider.LazyGetRequiredService<ICurrentPrincipalAccessor>();

    public async Task HandleEventAsync(OrderServiceWorklistCancelledDistributedEventEto eventData)
    {
        // A null TenantId is looked up as Guid.Empty; with no matching tenant, Change gets null
        // and the lookup runs in the host context.
        var tenant = await TenantStore.FindAsync(eventData.TenantId ?? Guid.Empty).ConfigureAwait(false);
        using (CurrentTenant.Change(tenant?.Id))
        using (CurrentPrincipalAccessor.Change(eventData.CurrentUser.Id, eventData.CurrentUser.UserName))
        {
            // The lookup and the status command run in a new transactional unit of work of their
            // own.
            using (var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: true))
            {
                // FirstOrDefaultAsync gives null when no study matches, so the null check below
                // skips a cancel for an accession number without a study.
                var study = await Repository.FirstOrDefaultAsync(x => x.AccessionNumber == eventData.AccessionNumber).ConfigureAwait(false);
                if (study is not null)
                {
                    // A study with no workflow or no state compares as not cancelled and gets the
                    // command. A study already in Cancelled is left alone, so a repeated event
                    // sends nothing.
                    if (study.CurrentWorkflow?.State?.Id != StudyTransferStatus.Cancelled.Id)
                    {
                        // The command takes a list of study ids; here the list holds just this
                        // study.
                        var StudyWorkFlowStatusUpdateResult = await Mediator.Send(new ChangeStudyTransferStatusCommand(
                                                                                    [study.Id],
                                                                                        StudyTransferStatus.Cancelled.Id)).ConfigureAwait(false);
                        // A failed result is logged as an error together with the event data and
                        // does not throw, so the unit of work still completes below.
                        if (StudyWorkFlowStatusUpdateResult.IsFailed)
                        {
                            Logger.LogError("[{CorrelationId}] >> Failed to update Study WorkFlow for {AccessionNumber} to {Status} ({StatusId}) on RIS cancel. Error:{Error} {eventData}", _correlationId, eventData.AccessionNumber, StudyTransferStatus.Cancelled.Name, StudyTransferStatus.Cancelled.Id, StudyWorkFlowStatusUpdateResult.Errors, eventData);
                        }
                        else
                        {
                            Logger.LogInformation("[{CorrelationId}] >> Update Study WorkFlow for Accession #{AccessionNumber} to {Status} ({StatusId}) on RIS cancel.", _correlationId, eventData.AccessionNumber, StudyTransferStatus.Cancelled.Name, StudyTransferStatus.Cancelled.Id);
                        }
                    }
                }

                // Also runs when no study was found or the study was already cancelled, committing
                // a unit with no changes.
                await uow.CompleteAsync().ConfigureAwait(false);
            }
        }
    }
}
