/*
 * Records a payment status change in a study's history. Within the event's tenant it loads the
 * study and its branch, then appends a StudyLog entry with the study's current payment status,
 * priority, status, the branch name and the ambient user.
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

public class PaymentStatusChangedEventHandler : ILocalEventHandler<PaymentStatusChanged>, ITransientDependency
{
    private readonly IRepository<Study, Guid> StudyRepository;
    private readonly IRepository<Branch, Guid> BranchRepository;
    private readonly ICurrentTenant CurrentTenant;
    private readonly ICurrentUser CurrentUser;

    public PaymentStatusChangedEventHandler(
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
    /// The method is virtual so the UnitOfWork attribute can take effect by interception. No update
    /// call is made, so persisting the appended log is left to that unit of work.
    /// </summary>
    [UnitOfWork]
    public virtual async Task HandleEventAsync(PaymentStatusChanged eventData)
    {
        using (CurrentTenant.Change(eventData.TenantId))
        {
            Study study = await StudyRepository.GetAsync(eventData.StudyId).ConfigureAwait(false);
            Branch branch = await BranchRepository.GetAsync(study.BranchId).ConfigureAwait(false);

            // The display name joins Name and SurName, then trims; with Name null and SurName
            // "Doe" it becomes "Doe".
            study.AddLog(StudyLog.Create(
                study.Id,
                CurrentUser.Id,
                CurrentUser.UserName,
                (CurrentUser.Name + " " + CurrentUser.SurName).Trim(),
                StudyActionType.PaymentStatusChanged,
                study.PaymentStatus.ToString(),
                DateTime.UtcNow,
                branch.Name,
                study.Priority,
                study.StudyStatus));
        }
    }
}
