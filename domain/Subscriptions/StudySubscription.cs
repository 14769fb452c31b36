/*
 * Stores two kinds of subscription: one user following one study for chosen event types, and one
 * user wanting word of new studies filtered by branch and modality. Both treat an empty filter as
 * matching everything. The arrival filters are kept as comma-joined strings and split again on
 * every match.
 */
using FluentResults;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs.Pacs.Subscription;

/// <summary>A user following a study for some of its events.</summary>
public class StudySubscription : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid UserId { get; protected set; }
    public Guid StudyId { get; protected set; }
    public List<StudySubscriptionEvent> SubscribedEvents { get; protected set; } = [];

    protected StudySubscription()
    {
    }

    public static Result<StudySubscription> TryCreate(Guid id, Guid userId, Guid studyId, List<StudySubscriptionEvent> subscribedEvents)
    {
        // Only the study id is checked; an empty user id is accepted.
        if (studyId == Guid.Empty)
        {
            return Result.Fail("The study to follow is required.");
        }

        var subscription = new StudySubscription { Id = id, UserId = userId, StudyId = studyId };
        subscription.UpdateEvents(subscribedEvents);
        return subscription;
    }

    /// <summary>No events means every event.</summary>
    public void UpdateEvents(List<StudySubscriptionEvent> subscribedEvents) => SubscribedEvents = (subscribedEvents ?? []).Distinct().ToList();

    /// <summary>
    /// An empty list follows every event, and UpdateEvents turns a null list into an empty one.
    /// </summary>
    public bool Follows(StudySubscriptionEvent eventType) => SubscribedEvents.Count == 0 || SubscribedEvents.Contains(eventType);
}

/// <summary>A user asking to hear of new studies of some branches and modalities (none listed means any).</summary>
public class StudyArrivalSubscription : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid UserId { get; protected set; }

    /// <summary>The branch ids, comma-separated.</summary>
    public string BranchIds { get; protected set; } = string.Empty;

    /// <summary>The modalities, comma-separated.</summary>
    public string Modalities { get; protected set; } = string.Empty;

    protected StudyArrivalSubscription()
    {
    }

    public static Result<StudyArrivalSubscription> TryCreate(Guid id, Guid userId, List<Guid> branchIds, List<string> modalities)
    {
        var subscription = new StudyArrivalSubscription { Id = id, UserId = userId };
        subscription.Update(branchIds, modalities);
        return subscription;
    }

    public void Update(List<Guid> branchIds, List<string> modalities)
    {
        // The Guids are joined in their default text form, which Guid.Parse in GetBranchIdsList
        // reads back.
        BranchIds = string.Join(",", (branchIds ?? []).Distinct());
        // Modalities are trimmed, upper-cased and deduped, and blank ones are dropped: [" ct",
        // "CT", "", "mr"] becomes "CT,MR".
        Modalities = string.Join(",", (modalities ?? []).Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m.Trim().ToUpperInvariant()).Distinct());
    }

    public List<Guid> GetBranchIdsList() => BranchIds.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();

    public List<string> GetModalitiesList() => Modalities.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>
    /// An empty stored string means any value. The modality is upper-cased before the lookup, so
    /// "ct" matches a stored "CT", and a null modality matches only when no modalities are listed.
    /// </summary>
    public bool Matches(Guid branchId, string modality) =>
        (BranchIds.Length == 0 || GetBranchIdsList().Contains(branchId))
        && (Modalities.Length == 0 || GetModalitiesList().Contains((modality ?? string.Empty).ToUpperInvariant()));
}
