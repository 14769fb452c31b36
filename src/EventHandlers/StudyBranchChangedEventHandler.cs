/*
 * Adds a StudyForwardByAE entry to a study's log when a StudyBranchChanged event arrives. It
 * switches to the event's tenant, loads the study, then loads the branch named by the study's
 * current BranchId. That branch's name goes into the entry along with the current user and the
 * study's priority and status.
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

public class StudyBranchChangedEventHandler :
    ILocalEventHandler<StudyBranchChanged>,
    ITransientDependency
{
    private readonly IRepository<Study, Guid> StudyRepository;
    private readonly IRepository<Branch, Guid> BranchRepository;
    private readonly ICurrentTenant CurrentTenant;
    private readonly ICurrentUser CurrentUser;

    public StudyBranchChangedEventHandler(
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

    /// <summary>
    /// The unit of work saves the added entry when the method returns. The entry's details text is
    /// empty, so the branch name is the only location the entry records.
    /// </summary>
    [UnitOfWork]
    public virtual async Task HandleEventAsync(StudyBranchChanged eventData)
    {
        using (CurrentTenant.Change(eventData.TenantId))
        {
            var study = await StudyRepository.GetAsync(eventData.StudyId);
            var branch = await BranchRepository.GetAsync(study.BranchId);
            
            study.AddLog(StudyLog.Create(study.Id, CurrentUser.Id, CurrentUser.UserName, $"{CurrentUser.Name} {CurrentUser.SurName}".Trim(), StudyActionType.StudyForwardByAE, string.Empty, DateTime.UtcNow, branch.Name, study.Priority, study.StudyStatus)); 
        }
    }
}
