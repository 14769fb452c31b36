/*
 * Applies a RIS payment-status event to each study whose accession number is listed in the event,
 * running under the event's tenant and user. The handler resolves the tenant and loads the
 * matching studies once. It then opens a new transactional unit of work. For each study it
 * verifies payment, reverts the verification or skips the study, and saves each study it does not
 * skip before completing the unit. A correlation id created with the handler instance is passed to
 * the study methods and tagged on every log line, so one event's entries can be grouped.
 */
using FluentResults;
using Mediator;
using Melteria.Pacs.Domain;
using Melteria.Pacs.Domain.Shared;
using Melteria.Pacs.DistributedEventArgs;
using Melteria.Pacs.Helpers;
using Melteria.Pacs.Services;
using Melteria.Pacs.Services.Interfaces;
using Melteria.UserManagement.Users;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Security.Encryption;
using Volo.Abp.Timing;
using Volo.Abp.Users;
using Volo.Abp.Uow;

namespace Melteria.Pacs.EventHandlers.Ris;

public class OrderPaymentStatusUpdatedEventHandler(
    IMediator mediator,
    ILogger<OrderPaymentStatusUpdatedEventHandler> logger,
    IUnitOfWorkManager unitOfWorkManager,
    ICurrentTenant currentTenant,
    ITenantStore tenantStore,
    IAbpLazyServiceProvider lazyServiceProvider) : IDistributedEventHandler<OrderPaymentStatusUpdatedDistributedEventEto>, ITransientDependency
{
    private readonly IMediator _mediator = mediator;
    private readonly ILogger<OrderPaymentStatusUpdatedEventHandler> _logger = logger;
    private readonly IUnitOfWorkManager _unitOfWorkManager = unitOfWorkManager;
    private readonly ICurrentTenant _currentTenant = currentTenant;
    private readonly ITenantStore _tenantStore = tenantStore;
    private readonly IAbpLazyServiceProvider _lazyServiceProvider = lazyServiceProvider;
    /// <summary>
    /// Created once per handler instance and shared by every log entry and every VerifyPayment or
    /// RevertPaymentVerification call this instance makes.
    /// </summary>
    private readonly string _correlationId = Guid.NewGuid().ToString();

    /// <summary>
    /// Resolved through the ABP lazy provider on access, so the service is only created when the
    /// handler first needs it.
    /// </summary>
    private ICurrentPrincipalAccessor CurrentPrincipalAccessor =>
        _lazyServiceProvider.LazyGetRequiredService<ICurrentPrincipalAccessor>();

    private IRepository<Study, Guid> StudyRepository =>
        _lazyServiceProvider.LazyGetRequiredService<IRepository<Study, Guid>>();

    public async Task HandleEventAsync(OrderPaymentStatusUpdatedDistributedEventEto eventData)
    {
        // A null TenantId is looked up as Guid.Empty; if the store finds no tenant, Change
        // receives null and the work runs in the host context.
        var tenant = await _tenantStore.FindAsync(eventData.TenantId ?? Guid.Empty).ConfigureAwait(false);
        // The tenant scope has to surround the query so the repository filters studies by the
        // event's tenant; both scopes are undone when their using blocks end.
        using (_currentTenant.Change(tenant?.Id))
        using (CurrentPrincipalAccessor.Change(eventData.CurrentUser.Id, eventData.CurrentUser.UserName))
        {
            var studies = await StudyRepository
                .GetListAsync(
                    x => eventData.AccessionNumbers.Contains(x.AccessionNumber),
                    cancellationToken: default)
                .ConfigureAwait(false);

            // An empty result ends the handler before any unit of work is opened, so nothing is
            // saved.
            if (studies is null || studies.Count == 0)
            {
                _logger.LogWarning(
                    "[OrderPaymentStatusUpdated][{CorrelationId}] No studies found for AccessionNumbers {AccessionNumbers}; skipping status update",
                    _correlationId,
                    eventData.AccessionNumbers);
                return;
            }

            // requiresNew gives this event its own transaction, so all study changes commit
            // together at CompleteAsync or none do.
            using (var uow = _unitOfWorkManager.Begin(requiresNew: true, isTransactional: true))
            {
                foreach (var study in studies)
                {
                    // Branch order matters: an explicit true wins even when PaymentStatus is Due,
                    // and false or Due reverts. For example, IsPaymentVerified null with
                    // PaymentStatus Due takes the revert branch.
                    if (eventData.IsPaymentVerified == true)
                    {
                        study.VerifyPayment(_correlationId);
                        _logger.LogInformation(
                            "[OrderPaymentStatusUpdated][{CorrelationId}] Verified payment for study {AccessionNumber}; status set to {Status}",
                            _correlationId,
                            study.AccessionNumber,
                            study.PaymentStatus);
                    }
                    else if (eventData.IsPaymentVerified == false || eventData.PaymentStatus == PaymentStatus.Due)
                    {
                        study.RevertPaymentVerification(_correlationId);
                        _logger.LogInformation(
                            "[OrderPaymentStatusUpdated][{CorrelationId}] Reverted payment verification for study {AccessionNumber}; status set to {Status}",
                            _correlationId,
                            study.AccessionNumber,
                            study.PaymentStatus);
                    }
                    else if (eventData.PaymentStatus == PaymentStatus.Partial)
                    {
                        _logger.LogInformation(
                            "[OrderPaymentStatusUpdated][{CorrelationId}] Skipping update for study {AccessionNumber} with partial payment status",
                            _correlationId,
                            study.AccessionNumber);
                        continue;
                    }

                    await StudyRepository.UpdateAsync(study, cancellationToken: default).ConfigureAwait(false);
                }

                // StudyCount is the number of studies found, including any skipped as partial.
                await uow.CompleteAsync().ConfigureAwait(false);
                _logger.LogInformation(
                    "[OrderPaymentStatusUpdated][{CorrelationId}] Updated payment status for {StudyCount} studies",
                    _correlationId,
                    studies.Count);
            }
        }
    }
}
