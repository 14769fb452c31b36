/*
 * Writes a PriorityChanged entry into a study's log when a local priority change event arrives.
 * The work is scoped to the event's tenant and attributed to the ambient current user.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Melteria.Pacs.EventHandlers;

public class PriorityStatusChangedEventHandler : ILocalEventHandler<PriorityStatusChanged>, ITransientDependency
{
    private readonly IRepository<Study, Guid> StudyRepository;
    private readonly IRepository<Branch, Guid> BranchRepository;
    private readonly ICurrentTenant CurrentTenant;
    private readonly ICurrentUser CurrentUser;

    public PriorityStatusChangedEventHandler(
        IAbpLazyServiceProvider lazyServiceProvider,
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
    /// The method is virtual so the UnitOfWork attribute takes effect. The study is not updated
    /// explicitly, so persisting the appended log is left to that unit of work.
    /// </summary>
    [UnitOfWork]
    public virtual async Task HandleEventAsync(PriorityStatusChanged eventData)
    {
        using (CurrentTenant.Change(eventData.TenantId))
        {
            // GetAsync throws when the study or its branch is absent, which ends the handler
            // before any log is added.
            Study study = await StudyRepository.GetAsync(eventData.StudyId).ConfigureAwait(false);
            Branch branch = await BranchRepository.GetAsync(study.BranchId).ConfigureAwait(false);

            // The description is "Priority: " followed by the priority's name. The priority and
            // status are recorded alongside the branch name as they stand now.
            study.AddLog(StudyLog.Create(
                study.Id,
                CurrentUser.Id,
                CurrentUser.UserName,
                (CurrentUser.Name + " " + CurrentUser.SurName).Trim(),
                StudyActionType.PriorityChanged,
                "Priority: " + study.Priority.ToString(),
                DateTime.UtcNow,
                branch.Name,
                study.Priority,
                study.StudyStatus));
        }
    }
}
