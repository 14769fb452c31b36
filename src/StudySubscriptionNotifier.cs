/*
 * Turns study events into notifications for the users they concern. Each public method picks its
 * recipients: the study's followers, the arrival subscriptions matched against the study's branch
 * and modality, the study's assignees, or ids passed in. All of them go through one PublishAsync,
 * which builds the payload, removes duplicate users and skips publishing when no one is left.
 */
using Dignite.Abp.Notifications;
using Melteria.Pacs.Pacs.Subscription;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs;

/// <summary>
/// Notifies the users concerned by a study: its followers (for the events they follow), the users waiting for studies
/// of its branch and modality, its assignees, or the user a request came from.
/// </summary>
public class StudySubscriptionNotifier(
    INotificationPublisher publisher,
    IRepository<Study, Guid> studyRepository,
    IRepository<StudySubscription, Guid> subscriptionRepository,
    IRepository<StudyArrivalSubscription, Guid> arrivalSubscriptionRepository) : IStudySubscriptionNotifier, ITransientDependency
{
    public async Task NotifyStudyEventAsync(Guid studyId, StudySubscriptionEvent eventType)
    {
        var followers = await subscriptionRepository.GetListAsync(s => s.StudyId == studyId).ConfigureAwait(false);
        // The notification name ends with the enum member name. Only followers whose subscription
        // follows this event are told, unlike the suspend and AI notices, which go to every
        // follower.
        await PublishAsync("Pacs.Study." + eventType, studyId, null, followers.Where(s => s.Follows(eventType)).Select(s => s.UserId)).ConfigureAwait(false);
    }

    public async Task NotifyArrivalAsync(Guid studyId)
    {
        var study = await studyRepository.FindAsync(studyId, false).ConfigureAwait(false);
        // A study that no longer exists sends nothing.
        if (study is null)
        {
            return;
        }

        // All arrival subscriptions are loaded and then matched in memory.
        var subscriptions = await arrivalSubscriptionRepository.GetListAsync().ConfigureAwait(false);
        await PublishAsync("Pacs.Study.Arrived", studyId, $"{study.Modality} study of {study.PatientName} arrived",
            subscriptions.Where(s => s.Matches(study.BranchId, study.Modality)).Select(s => s.UserId)).ConfigureAwait(false);
    }

    public async Task NotifySuspendedAsync(Guid studyId, bool isSuspended) =>
        await PublishAsync(isSuspended ? "Pacs.Study.Suspended" : "Pacs.Study.Unsuspended", studyId, null, await FollowersAsync(studyId).ConfigureAwait(false)).ConfigureAwait(false);

    public Task NotifyAssignedAsync(Guid studyId, Guid?[] assignedUserIds) =>
        PublishAsync("Pacs.Study.Assigned", studyId, null, assignedUserIds.Where(id => id.HasValue && id != Guid.Empty).Select(id => id!.Value));

    public async Task NotifyAiInvalidAsync(Guid studyId, string reason, Guid actionMakerUserId) =>
        await PublishAsync("Pacs.Study.AiInvalid", studyId, reason, (await FollowersAsync(studyId).ConfigureAwait(false)).Append(actionMakerUserId)).ConfigureAwait(false);

    public async Task NotifyAiFindingsDiscrepancyAsync(Guid studyId, string message) =>
        await PublishAsync("Pacs.Study.AiFindingsDiscrepancy", studyId, message, await FollowersAndAssigneesAsync(studyId).ConfigureAwait(false)).ConfigureAwait(false);

    public async Task NotifyMultiRegionDetectedAsync(Guid studyId, string regions) =>
        await PublishAsync("Pacs.Study.MultiRegionDetected", studyId, regions, await FollowersAndAssigneesAsync(studyId).ConfigureAwait(false)).ConfigureAwait(false);

    public Task NotifyStudyRetrievedAsync(Guid studyId, Guid requestedByUserId) =>
        PublishAsync("Pacs.Study.Retrieved", studyId, null, [requestedByUserId]);

    public Task NotifyStudyRetrievalFailedAsync(Guid studyId, Guid requestedByUserId, string reason) =>
        PublishAsync("Pacs.Study.RetrievalFailed", studyId, reason, [requestedByUserId]);

    public Task NotifyConsultRequestedAsync(Guid consultId, Guid studyId, Guid toUserId, string message, string fromUserDisplayName) =>
        PublishAsync("Pacs.Study.ConsultRequested", studyId, message, [toUserId], ("consultId", consultId), ("from", fromUserDisplayName));

    private async Task<IEnumerable<Guid>> FollowersAsync(Guid studyId) =>
        (await subscriptionRepository.GetListAsync(s => s.StudyId == studyId).ConfigureAwait(false)).Select(s => s.UserId);

    private async Task<IEnumerable<Guid>> FollowersAndAssigneesAsync(Guid studyId)
    {
        // When the study is gone, the assignee list is empty and only followers are told.
        var study = await studyRepository.FindAsync(studyId, false).ConfigureAwait(false);
        var assignees = new[] { study?.AssignedUserId, study?.SecondAssignedUserId, study?.ThirdAssignedUserId }.Where(id => id.HasValue).Select(id => id!.Value);
        return (await FollowersAsync(studyId).ConfigureAwait(false)).Concat(assignees);
    }

    private Task PublishAsync(string name, Guid studyId, string? message, IEnumerable<Guid> userIds, params (string Key, object? Value)[] extra)
    {
        // studyId and message are always in the payload; message may be null.
        var data = new NotificationData { ["studyId"] = studyId, ["message"] = message };
        foreach (var (key, value) in extra)
        {
            // Extra keys are written after those two, so an extra named "message" would replace
            // the message.
            data[key] = value;
        }

        // Example: followers A and B plus assignee A give the recipients [A, B].
        var users = userIds.Distinct().ToArray();
        // With no recipients, the publisher is not called at all.
        return users.Length == 0 ? Task.CompletedTask : publisher.PublishAsync(name, data, NotificationSeverity.Info, users);
    }
}
