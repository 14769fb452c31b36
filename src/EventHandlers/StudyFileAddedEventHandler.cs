/*
 * Adds a StudyFileAdded entry to a study's log for each StudyFileAdded event, naming the file.
 * Within the event's tenant it loads the study and its branch. It builds the entry from the
 * current user and the study's branch name, priority and status.
 */
using Melteria.Pacs;
using Melteria.Pacs.EventHandlers;
using Microsoft.Extensions.Localization;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Melteria.Pacs.EventHandlers;

public class StudyFileAddedEventHandler :
    ILocalEventHandler<StudyFileAdded>,
    ITransientDependency
{
    private readonly IRepository<Study, Guid> StudyRepository;
    private readonly IRepository<Branch, Guid> BranchRepository;
    private readonly ICurrentTenant CurrentTenant;
    private readonly ICurrentUser CurrentUser;

    public StudyFileAddedEventHandler(
        IRepository<Study, Guid> studyRepository, 
        ICurrentTenant currentTenant,
        ICurrentUser currentUser,
        IRepository<Branch, Guid> branchRepository)
    {
        StudyRepository = studyRepository;
        CurrentTenant = currentTenant;
        CurrentUser = currentUser;
        BranchRepository = branchRepository;
    }

    [UnitOfWork]
    public virtual async Task HandleEventAsync(StudyFileAdded eventData)
    {
        using (CurrentTenant.Change(eventData.TenantId))
        {
            var study = await StudyRepository.GetAsync(eventData.StudyId);
            var branch = await BranchRepository.GetAsync(study.BranchId);
            
            // Details read "File Name: " followed by the event's file name, for example "File
            // Name: scan.dcm"; a null name leaves just the prefix. The unit of work saves the
            // entry when the method returns.
            study.AddLog(StudyLog.Create(study.Id, CurrentUser.Id, CurrentUser.UserName, $"{CurrentUser.Name} {CurrentUser.SurName}".Trim(), StudyActionType.StudyFileAdded, $"File Name: {eventData.FileName}", DateTime.UtcNow, branch.Name, study.Priority, study.StudyStatus)); 
        }
    }
}
