/*
 * Declares the contract of the study subscription service. A user can follow single studies for
 * chosen events. Separately, a user can hold arrival subscriptions that match new studies by
 * branch and modality. The create and update commands for arrivals have the same shape, and the
 * update takes the subscription id as a separate argument. Every list starts empty rather than
 * null.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Services;

namespace Melteria.Pacs.Pacs.Subscription;

public class SubscribeToStudyCommand
{
    public Guid StudyId { get; set; }

    /// <summary>None means every event.</summary>
    public List<StudySubscriptionEvent> SubscribedEvents { get; set; } = [];
}

public class StudySubscriptionDto
{
    public Guid Id { get; set; }
    public Guid StudyId { get; set; }
    /// <summary>
    /// Holds the events the subscription was saved with; per SubscribeToStudyCommand, an empty list
    /// means every event.
    /// </summary>
    public List<StudySubscriptionEvent> SubscribedEvents { get; set; } = [];
}

public class CreateArrivalSubscriptionCommand
{
    public List<Guid> BranchIds { get; set; } = [];
    public List<string> Modalities { get; set; } = [];
}

public class UpdateArrivalSubscriptionCommand
{
    public List<Guid> BranchIds { get; set; } = [];
    public List<string> Modalities { get; set; } = [];
}

public class StudyArrivalSubscriptionDto
{
    public Guid Id { get; set; }
    public List<Guid> BranchIds { get; set; } = [];
    public List<string> Modalities { get; set; } = [];
}

/// <summary>Following studies, and waiting for new studies of some branches and modalities.</summary>
public interface IStudySubscriptionAppService : IApplicationService
{
    Task<ResultDto<StudySubscriptionDto>> SubscribeToStudyAsync(SubscribeToStudyCommand command);
    Task<ResultDto> UnsubscribeFromStudyAsync(Guid studyId);
    /// <summary>
    /// The nullable result lets the call report that there is no subscription without using a
    /// failed result.
    /// </summary>
    Task<StudySubscriptionDto?> GetStudySubscriptionAsync(Guid studyId);
    Task<ResultDto<StudyArrivalSubscriptionDto>> CreateArrivalSubscriptionAsync(CreateArrivalSubscriptionCommand command);
    Task<ResultDto<StudyArrivalSubscriptionDto>> UpdateArrivalSubscriptionAsync(Guid id, UpdateArrivalSubscriptionCommand command);
    Task<ResultDto> DeleteArrivalSubscriptionAsync(Guid id);
    Task<List<StudyArrivalSubscriptionDto>> GetMyArrivalSubscriptionsAsync();
}
