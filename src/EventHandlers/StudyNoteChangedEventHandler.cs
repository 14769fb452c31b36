/*
 * Records a StudyNoteChanged entry in a study's log whenever a StudyNoteChanged event arrives.
 * Within the event's tenant it loads the study by the event's Id and then loads its branch. It
 * adds the entry with the current user and the study's branch name, priority and status.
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

public class StudyNoteChangedEventHandler :
    ILocalEventHandler<StudyNoteChanged>,
    ITransientDependency
{
    private readonly IRepository<Study, Guid> StudyRepository;
    private readonly IRepository<Branch, Guid> BranchRepository;
    private readonly ICurrentTenant CurrentTenant;
    private readonly ICurrentUser CurrentUser;

    public StudyNoteChangedEventHandler(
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
    public virtual async Task HandleEventAsync(StudyNoteChanged eventData)
    {
        using (CurrentTenant.Change(eventData.TenantId))
        {
            var study = await StudyRepository.GetAsync(eventData.Id);
            var branch = await BranchRepository.GetAsync(study.BranchId);
            
            // The details hold the whole new note after "Note: ". A note "Check contrast" gives
            // "Note: Check contrast", and an empty or null note gives just "Note: ". The unit of
            // work saves the entry on return.
            study.AddLog(StudyLog.Create(study.Id, CurrentUser.Id, CurrentUser.UserName, $"{CurrentUser.Name} {CurrentUser.SurName}".Trim(), StudyActionType.StudyNoteChanged, $"Note: {eventData.Note}", DateTime.UtcNow, branch.Name, study.Priority, study.StudyStatus)); 
        }
    }
}
