/*
 * Turns a local StudyAssignedToUser event into a StudyAssignmentChangedDistributedEventEto for
 * other services. Within the event's tenant it loads the study and copies its DICOM identifiers
 * and accession number. It adds the three assigned user ids taken from the event and stamps the
 * acting user's id and user name. It then publishes the message and writes an information log with
 * the study and user ids.
 */
using Melteria.DistributedEventArgs;
using Melteria.Pacs;
using Melteria.Pacs.DistributedEventArgs;
using Melteria.Pacs.EventHandlers;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Melteria.Pacs.EventHandlers;

public class StudyAssignmentChangedEventHandler :
    ILocalEventHandler<StudyAssignedToUser>,
    ITransientDependency
{
    private readonly IRepository<Study, Guid> StudyRepository;
    private readonly ICurrentTenant CurrentTenant;
    private readonly ICurrentUser CurrentUser;
    private readonly IDistributedEventBus DistributedEventBus;
    private readonly ILogger<StudyAssignmentChangedEventHandler> Logger;

    public StudyAssignmentChangedEventHandler(
        IRepository<Study, Guid> studyRepository, 
        ICurrentTenant currentTenant,
        ICurrentUser currentUser,
        IDistributedEventBus distributedEventBus,
        ILogger<StudyAssignmentChangedEventHandler> logger)
    {
        StudyRepository = studyRepository;
        CurrentTenant = currentTenant;
        CurrentUser = currentUser;
        DistributedEventBus = distributedEventBus;
        Logger = logger;
    }

    /// <summary>
    /// Runs inside a unit of work and is virtual so the interceptor applies. If the study is not
    /// found, GetAsync throws and nothing is published.
    /// </summary>
    [UnitOfWork]
    public virtual async Task HandleEventAsync(StudyAssignedToUser eventData)
    {
        using (CurrentTenant.Change(eventData.TenantId))
        {
            var study = await StudyRepository.GetAsync(eventData.Id);
            
            // TenantId comes from the loaded study rather than the event, and a null StudyUid is
            // sent as an empty string. IsAssigned is true when any slot is set: first null, second
            // set and third null gives true, while all three null gives false.
            var distributedEvent = new StudyAssignmentChangedDistributedEventEto
            {
                TenantId = study.TenantId,
                CurrentUser = new CurrentUserEto
                {
                    Id = CurrentUser.Id,
                    UserName = CurrentUser.UserName
                },
                DicomStudyId = study.DicomStudyId,
                DicomPatientId = study.DicomPatientId,
                StudyUid = study.StudyUid ?? string.Empty,
                AccessionNumber = study.AccessionNumber,
                IsAssigned = eventData.FirstAssignedUserId.HasValue || eventData.SecondAssignedUserId.HasValue || eventData.ThirdAssignedUserId.HasValue, 
                FirstAssignedUserId = eventData.FirstAssignedUserId,
                SecondAssignedUserId = eventData.SecondAssignedUserId,
                ThirdAssignedUserId = eventData.ThirdAssignedUserId
            };

            // The information log is written only after the publish returns, so a publish
            // exception skips it.
            await DistributedEventBus.PublishAsync(distributedEvent).ConfigureAwait(false);
            Logger.LogInformation(
                "Published StudyAssignmentChangedDistributedEventEto for study assignment change. StudyId: {StudyId}, FirstAssignedUserId: {FirstAssignedUserId}, SecondAssignedUserId: {SecondAssignedUserId}, ThirdAssignedUserId: {ThirdAssignedUserId}",
                study.Id, eventData.FirstAssignedUserId, eventData.SecondAssignedUserId, eventData.ThirdAssignedUserId);
        }
    }
}
