/*
 * Logs a StudyDelete entry on a study after a StudyDeletedEvent. It switches to the event's
 * tenant, turns off the soft-delete filter, and loads the study and its branch. It then adds the
 * entry with the current user and the study's branch name, priority and status.
 */
using Melteria.Pacs;
using Melteria.Pacs.EventHandlers;
using Microsoft.Extensions.Localization;
using System;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Melteria.Pacs.EventHandlers;

public class StudyDeletedEventHandler :
    ILocalEventHandler<StudyDeletedEvent>,
    ITransientDependency
{
    private readonly IRepository<Study, Guid> StudyRepository;
    private readonly IRepository<Branch, Guid> BranchRepository;
    private readonly ICurrentTenant CurrentTenant;
    private readonly ICurrentUser CurrentUser;
    private readonly IDataFilter DataFilter;

    public StudyDeletedEventHandler(
        IRepository<Study, Guid> studyRepository,
        ICurrentTenant currentTenant,
        ICurrentUser currentUser,
        IRepository<Branch, Guid> branchRepository,
        IDataFilter dataFilter)
    {
        StudyRepository = studyRepository;
        CurrentTenant = currentTenant;
        CurrentUser = currentUser;
        BranchRepository = branchRepository;
        DataFilter = dataFilter;
    }

    [UnitOfWork]
    public virtual async Task HandleEventAsync(StudyDeletedEvent eventData)
    {
        using (CurrentTenant.Change(eventData.TenantId))
        {
            // Without this scope, the ISoftDelete filter would hide a soft-deleted study and
            // GetAsync would throw. The branch lookup also sits inside the scope, so a
            // soft-deleted branch still resolves. Disposing the scope turns the filter back on.
            using (DataFilter.Disable<ISoftDelete>())
            {
                var study = await StudyRepository.GetAsync(eventData.StudyId);
                var branch = await BranchRepository.GetAsync(study.BranchId);

                study.AddLog(StudyLog.Create(study.Id, CurrentUser.Id, CurrentUser.UserName, $"{CurrentUser.Name} {CurrentUser.SurName}".Trim(), StudyActionType.StudyDelete, string.Empty, DateTime.UtcNow, branch.Name, study.Priority, study.StudyStatus));
            }
        }
    }
}
