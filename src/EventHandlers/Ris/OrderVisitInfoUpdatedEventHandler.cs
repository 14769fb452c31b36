/*
 * Applies RIS visit-info change operations to each study matching the event's accession numbers,
 * under the event's tenant and user. One transactional unit of work covers all the studies. For
 * each study, the event's pending operations are applied in list order: user-assignment operations
 * reassign the study to the named user, and a transfer-status operation moves the workflow only
 * when the target is ReadyToExport. The study is then saved and logged. The correlation id created
 * with the handler instance goes into the reassignment calls and every log line, and everything
 * commits together at CompleteAsync.
 */
using FluentResults;
using Mediator;
using Melteria.Pacs.Features;
using Melteria.Pacs.Domain;
using Melteria.Pacs.Domain.Shared;
using Melteria.Pacs.DistributedEventArgs;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundJobs;
using Melteria.Pacs.JobArgs;
using Melteria.Pacs.Helpers;
using System.Collections.Generic;
using Melteria.Pacs.Features.Pacs.RemubrateStudies.v1;
using System.Linq;
using Melteria.Pacs.Entities;
using Volo.Abp.BackgroundWorkers;

using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;
using Melteria.Pacs.Domain.Shared.Workflow;
using Melteria.Pacs.Services;
using Melteria.Pacs.Features.Study.ChangeTransferStatus.v1;
using Melteria.Pacs.Features.Study.AssignUsers.v1;
using Melteria.Pacs.Features.Study.ChangeTransferStatus.v1.Events.Batched;

using Microsoft.Extensions.Options;

using Melteria.Pacs.Services.Interfaces;
using Volo.Abp.Json;
using Melteria.Pacs.Services.EventLogService;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.ObjectMapping;
using Melteria.UserManagement.Users;

namespace Melteria.Pacs.EventHandlers.Ris;
public class OrderVisitInfoUpdatedEventHandler(
        IMediator mediator,
        ILogger<OrderVisitInfoUpdatedEventHandler> logger,
        IUnitOfWorkManager unitOfWorkManager,
        ICurrentTenant currentTenant,
        ITenantStore tenantStore,
        IAbpLazyServiceProvider lazyServiceProvider) : IDistributedEventHandler<OrderVisitInfoUpdatedDistributedEventEto>, ITransientDependency
{
    private readonly IMediator _mediator = mediator;
    private readonly ILogger<OrderVisitInfoUpdatedEventHandler> _logger = logger;
    private readonly IUnitOfWorkManager _unitOfWorkManager = unitOfWorkManager;
    private readonly ICurrentTenant _currentTenant = currentTenant;
    private readonly ITenantStore _tenantStore = tenantStore;
    private readonly IAbpLazyServiceProvider _lazyServiceProvider = lazyServiceProvider;
    /// <summary>
    /// Shared by all studies and all operations handled by this instance.
    /// </summary>
    private readonly string _correlationId = Guid.NewGuid().ToString();
    private ICurrentPrincipalAccessor CurrentPrincipalAccessor => _lazyServiceProvider.LazyGetRequiredService<ICurrentPrincipalAccessor>();
    private IRepository<Study, Guid> StudyRepository => _lazyServiceProvider.LazyGetRequiredService<IRepository<Study, Guid>>();

    public async Task HandleEventAsync(OrderVisitInfoUpdatedDistributedEventEto eventData)
    {
        // A null TenantId is looked up as Guid.Empty; when no tenant matches, Change gets null and
        // the handler runs in the host context.
        var tenant = await _tenantStore.FindAsync(eventData.TenantId ?? Guid.Empty).ConfigureAwait(false);
        using (_currentTenant.Change(tenant?.Id))
        using (CurrentPrincipalAccessor.Change(eventData.CurrentUser.Id, eventData.CurrentUser.UserName))
        {
            // requiresNew with a transaction means either every study of the event is saved or
            // none is.
            using (var uow = _unitOfWorkManager.Begin(requiresNew: true, isTransactional: true))
            {
                // Loaded inside the tenant scope so only that tenant's studies match.
                List<Study>? studyList = await StudyRepository
                    .GetListAsync(x => eventData.AccessionNumbers.Contains(x.AccessionNumber))
                    .ConfigureAwait(false);

                foreach (var study in studyList)
                {
                    // Holds the result of the latest operation applied to this study; each case
                    // overwrites it.
                    StudyChangeOperationDto? changeResult = null;

                    // Apply pending change operations
                    foreach (var operation in eventData.PendingChangeOperations ?? [])
                    {
                        switch (operation)
                        {
                            // Each assignment case builds a one-element list with a single
                            // UserEditDto holding 0, UserRole.None, the user's full name and the
                            // user's id. The cases differ only in which user of the operation they
                            // read.
                            case AssignStudyToPerformerChangeOperation assignStudyToPerformerChangeOperation:
                                changeResult = study.PerformUserReassignment(
                                    [new UserEditDto(0, UserRole.None, assignStudyToPerformerChangeOperation.PerformingPhysician.UserFullName, assignStudyToPerformerChangeOperation.PerformingPhysician.UserId)],
                                    _correlationId);
                                break;
                            case AssignStudyToTranscribeChangeOperation assignStudyToTranscribeChangeOperation:
                                changeResult = study.PerformUserReassignment(
                                    [new UserEditDto(0, UserRole.None, assignStudyToTranscribeChangeOperation.TranscribeUser.UserFullName, assignStudyToTranscribeChangeOperation.TranscribeUser.UserId)],
                                    _correlationId);
                                break;
                            case AssignStudyToCodeAssignerChangeOperation assignStudyToCodeAssignerChangeOperation:
                                changeResult = study.PerformUserReassignment(
                                    [new UserEditDto(0, UserRole.None, assignStudyToCodeAssignerChangeOperation.CodeAssignerUser.UserFullName, assignStudyToCodeAssignerChangeOperation.CodeAssignerUser.UserId)],
                                    _correlationId);
                                break;
                            case TransferStudyStatusChangeOperation transferStudyStatusChangeOperation:
                                // Any other target status is ignored. Only ReadyToExport becomes a
                                // workflow transition, which carries a
                                // StudyTransferStatusUpdatedDomainEvent for this study.
                                if (transferStudyStatusChangeOperation.TransferStatusId == StudyTransferStatus.ReadyToExport.Id)
                                {
                                    var studyTransferStatus = StudyTransferStatus.FromId(transferStudyStatusChangeOperation.TransferStatusId);
                                    changeResult = study.ApplyWorkflowStateTransition(studyTransferStatus, new StudyTransferStatusUpdatedDomainEvent(study.Id, studyTransferStatus));

                                }
                                break;
                            // Operation types not matched above leave the study unchanged.
                            default:
                                break;
                        }
                    }

                    // Runs for every matched study, whether or not any operation applied.
                    await StudyRepository.UpdateAsync(study).ConfigureAwait(false);

                    _logger.LogInformation(
                        "[OrderVisitInfoUpdated][{CorrelationId}] Updated visit info for Accession #{AccessionNumber}",
                        _correlationId, study.AccessionNumber);
                }

                // Commits all saved studies at once; an exception before this point leaves the
                // unit uncompleted.
                await uow.CompleteAsync().ConfigureAwait(false);
            }
        }
    }
}
