/*
 * On StudyCreatedEvent, creates a report for the new study and then logs its arrival. Within the
 * event's tenant it loads the study and its branch. It calls the report service with the study's
 * DICOM study and patient ids. Finally it adds a NewStudyReceived entry carrying the current user,
 * branch name, priority and status.
 */
using System.Threading.Tasks;
using Volo.Abp.EventBus;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using System;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;
using Volo.Abp.MultiTenancy;
using Melteria.Pacs.DistributedEventArgs;
using Volo.Abp.EventBus.Distributed;
using Melteria.Pacs.Reporting;

namespace Melteria.Pacs.EventHandlers;

public class StudyCreatedHandler :
    ILocalEventHandler<StudyCreatedEvent>,
    ITransientDependency
{
    private readonly IStudyReportAppService ReportAppService;
    private readonly IStudyAppService StudyAppService;
    private readonly ICurrentTenant CurrentTenant;
    private readonly ICurrentUser CurrentUser;
    private readonly IRepository<Branch, Guid> BranchRepository;
    private readonly IRepository<Study, Guid> StudyRepository;

    public StudyCreatedHandler(IStudyReportAppService reportAppService, IStudyAppService studyAppService, ICurrentTenant currentTenant, IRepository<Branch, Guid> branchRepository, ICurrentUser currentUser, IRepository<Study, Guid> studyRepository)
    {
        ReportAppService = reportAppService;
        StudyAppService = studyAppService;
        CurrentTenant = currentTenant;
        BranchRepository = branchRepository;
        CurrentUser = currentUser;
        StudyRepository = studyRepository;
    }

    /// <summary>
    /// A missing study or branch throws before the report service is called. The report is created
    /// before the log entry is added, so if CreateAsync throws, no NewStudyReceived entry is added
    /// for this event.
    /// </summary>
    public async Task HandleEventAsync(StudyCreatedEvent eventData)
    {
        using (CurrentTenant.Change(eventData.TenantId))
        {
            var study = await StudyRepository.GetAsync(eventData.StudyId);
            var branch = await BranchRepository.GetAsync(study.BranchId);
            await ReportAppService.CreateAsync(study.DicomStudyId, study.DicomPatientId).ConfigureAwait(false);
            study.AddLog(StudyLog.Create(study.Id, CurrentUser.Id, CurrentUser.UserName, $"{CurrentUser.Name} {CurrentUser.SurName}".Trim(), StudyActionType.NewStudyReceived, string.Empty, DateTime.UtcNow, branch.Name, study.Priority, study.StudyStatus));
        }
    }
}
