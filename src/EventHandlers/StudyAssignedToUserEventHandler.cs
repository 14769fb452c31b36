/*
 * Records audit log entries on a study when its three assignment slots change, then sends an
 * assignment notification. For each StudyAssignedToUser event it switches to the event's tenant
 * and loads the study and its branch. For each slot it then adds either an assign entry naming the
 * user or an unassign entry. Every entry carries the current user's id, user name and display
 * name, plus the branch name, priority and status read from the study. The notification runs last,
 * and its failure is only logged, so it cannot discard the entries added before it.
 */
using Melteria.Pacs;
using Melteria.Pacs.EventHandlers;
using Microsoft.Extensions.Logging;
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

/// <summary>
/// Registered as transient. StudyAssignmentChangedEventHandler also subscribes to
/// StudyAssignedToUser, so one event produces both these log entries and a distributed message.
/// </summary>
public class StudyAssignedToUserEventHandler :
    ILocalEventHandler<StudyAssignedToUser>,
    ITransientDependency
{
    private readonly IRepository<Study, Guid> StudyRepository;
    private readonly IRepository<Branch, Guid> BranchRepository;
    private readonly IRepository<LocalUser, Guid> LocalUserRepository;
    private readonly ICurrentTenant CurrentTenant;
    private readonly ICurrentUser CurrentUser;
    private readonly IStudySubscriptionNotifier StudySubscriptionNotifier;
    private readonly ILogger<StudyAssignedToUserEventHandler> Logger;

    public StudyAssignedToUserEventHandler(
        IRepository<Study, Guid> studyRepository,
        ICurrentTenant currentTenant,
        ICurrentUser currentUser,
        IRepository<Branch, Guid> branchRepository,
        IRepository<LocalUser, Guid> localUserRepository,
        IStudySubscriptionNotifier studySubscriptionNotifier,
        ILogger<StudyAssignedToUserEventHandler> logger)
    {
        StudyRepository = studyRepository;
        CurrentTenant = currentTenant;
        CurrentUser = currentUser;
        BranchRepository = branchRepository;
        LocalUserRepository = localUserRepository;
        StudySubscriptionNotifier = studySubscriptionNotifier;
        Logger = logger;
    }

    /// <summary>
    /// The unit of work spans the whole handler, so entries added through AddLog are saved together
    /// when the method completes. The method is virtual so that ABP's interceptor can apply the
    /// attribute.
    /// </summary>
    [UnitOfWork]
    public virtual async Task HandleEventAsync(StudyAssignedToUser eventData)
    {
        // Disposing the scope restores the previous tenant. Every repository read below is
        // filtered by the event's tenant, and GetAsync throws if the study, branch or user is not
        // found there, which ends the handler before any entry is saved.
        using (CurrentTenant.Change(eventData.TenantId))
        {
            var study = await StudyRepository.GetAsync(eventData.Id);
            var branch = await BranchRepository.GetAsync(study.BranchId);

            // ---------------- First assigned user ----------------
            if (eventData.FirstAssignedUserId.HasValue)
            {
                var user = await LocalUserRepository.GetAsync(
                    eventData.FirstAssignedUserId.Value
                );

                // The display name joins Name and SurName and then trims. A missing first name
                // leaves just the surname, for example " Doe" becomes "Doe", and two missing names
                // give an empty string.
                study.AddLog(StudyLog.Create(
                    study.Id,
                    CurrentUser.Id,
                    CurrentUser.UserName,
                    $"{CurrentUser.Name} {CurrentUser.SurName}".Trim(),
                    StudyActionType.StudyAssign,
                    $"First Assigned To: {user.UserName}",
                    DateTime.UtcNow,
                    branch.Name,
                    study.Priority,
                    study.StudyStatus));
            }
            else
            {
                // The first slot logs a cleared entry whenever the event carries no first user,
                // whatever value the study itself holds.
                study.AddLog(StudyLog.Create(
                    study.Id,
                    CurrentUser.Id,
                    CurrentUser.UserName,
                    $"{CurrentUser.Name} {CurrentUser.SurName}".Trim(),
                    StudyActionType.StudyUnAssign,
                    $"First Assignment Cleared",
                    DateTime.UtcNow,
                    branch.Name,
                    study.Priority,
                    study.StudyStatus));
            }

            // ---------------- Second assigned user ----------------
            if (eventData.SecondAssignedUserId.HasValue)
            {
                var user = await LocalUserRepository.GetAsync(
                    eventData.SecondAssignedUserId.Value
                );

                study.AddLog(StudyLog.Create(
                    study.Id,
                    CurrentUser.Id,
                    CurrentUser.UserName,
                    $"{CurrentUser.Name} {CurrentUser.SurName}".Trim(),
                    StudyActionType.StudyAssign,
                    $"Second Assigned To: {user.UserName}",
                    DateTime.UtcNow,
                    branch.Name,
                    study.Priority,
                    study.StudyStatus));
            }
            else if (!study.SecondAssignedUserId.HasValue)
            {
                // Reached only when the event has no second user and the study's own
                // SecondAssignedUserId is also empty. If the event's second user is null but the
                // study still holds one, no entry is written for this slot.
                study.AddLog(StudyLog.Create(
                    study.Id,
                    CurrentUser.Id,
                    CurrentUser.UserName,
                    $"{CurrentUser.Name} {CurrentUser.SurName}".Trim(),
                    StudyActionType.StudyUnAssign,
                    $"Second Assignment Cleared",
                    DateTime.UtcNow,
                    branch.Name,
                    study.Priority,
                    study.StudyStatus));
            }

            // ---------------- Third assigned user ----------------
            if (eventData.ThirdAssignedUserId.HasValue)
            {
                var user = await LocalUserRepository.GetAsync(
                    eventData.ThirdAssignedUserId.Value
                );

                study.AddLog(StudyLog.Create(
                    study.Id,
                    CurrentUser.Id,
                    CurrentUser.UserName,
                    $"{CurrentUser.Name} {CurrentUser.SurName}".Trim(),
                    StudyActionType.StudyAssign,
                    $"Third Assigned To: {user.UserName}",
                    DateTime.UtcNow,
                    branch.Name,
                    study.Priority,
                    study.StudyStatus));
            }
            else if (!study.ThirdAssignedUserId.HasValue)
            {
                // Same rule as the second slot: when the event's third user is null but the
                // study's ThirdAssignedUserId is set, this entry is skipped.
                study.AddLog(StudyLog.Create(
                    study.Id,
                    CurrentUser.Id,
                    CurrentUser.UserName,
                    $"{CurrentUser.Name} {CurrentUser.SurName}".Trim(),
                    StudyActionType.StudyUnAssign,
                    $"Third Assignment Cleared",
                    DateTime.UtcNow,
                    branch.Name,
                    study.Priority,
                    study.StudyStatus));
            }

            // The notification is sent after all three entries and receives the event's three ids,
            // including any nulls. Any exception is caught and logged as a warning, so a notifier
            // failure never leaves the handler and the unit of work still saves the entries.
            try
            {
                await StudySubscriptionNotifier.NotifyAssignedAsync(
                    eventData.Id,
                    eventData.FirstAssignedUserId,
                    eventData.SecondAssignedUserId,
                    eventData.ThirdAssignedUserId
                );
            }
            catch (Exception ex)
            {
                Logger.LogWarning(
                    ex,
                    "Failed to send assignment notification for study {StudyId}",
                    eventData.Id);
            }
        }
    }
}
