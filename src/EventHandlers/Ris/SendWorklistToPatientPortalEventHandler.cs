/*
 * Forwards a RIS request to publish one study to the Patient Portal. The handler loads the study
 * by id under the event's tenant and sends an UpsertSttExtFileArgs request through the mediator
 * with that study's accession number.
 */
using Mediator;
using Melteria.Pacs.Domain;
using Melteria.Pacs.DistributedEventArgs;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using System.Linq;
using Melteria.Pacs.JobArgs;

namespace Melteria.Pacs.EventHandlers.Ris;

/// <summary>
/// Handles SendWorklistToPatientPortalDistributedEventEto events from RIS.
/// Processes worklist items and queues them for Patient Portal integration.
/// </summary>
public class SendWorklistToPatientPortalEventHandler : IDistributedEventHandler<SendWorklistToPatientPortalDistributedEventEto>, ITransientDependency
{
    private readonly ILogger<SendWorklistToPatientPortalEventHandler> _logger;
    private readonly IRepository<Study, Guid> _studyRepository;
    private readonly ICurrentTenant _currentTenant;
    private readonly IMediator _mediator;

    public SendWorklistToPatientPortalEventHandler(
        ILogger<SendWorklistToPatientPortalEventHandler> logger,
        IRepository<Study, Guid> studyRepository,
        ICurrentTenant currentTenant,
        IMediator mediator)
    {
        _logger = logger;
        _studyRepository = studyRepository;
        _currentTenant = currentTenant;
        _mediator = mediator;
    }

    public async Task HandleEventAsync(SendWorklistToPatientPortalDistributedEventEto eventData)
    {
        // Uses the event's TenantId directly, without looking it up in the tenant store as the
        // other RIS handlers do.
        using (_currentTenant.Change(eventData.TenantId))
        {
            // GetAsync throws when no study has this id, so no request is sent for an unknown
            // study.
            var study = await _studyRepository.GetAsync(eventData.StudyId).ConfigureAwait(false);
            // The accession number is passed as a one-element list.
            await _mediator.Send(new UpsertSttExtFileArgs(true, [study.AccessionNumber])).ConfigureAwait(false);
        }
    }
}
