/*
 * Contracts for services used across the study features: the current user's allowed modalities,
 * archive jobs run on the DICOM engine, the download spool sweep, study notifications and access
 * tokens. StudySubscriptionNotifier implements IStudySubscriptionNotifier. The archive job client
 * is used in order: start a job, poll its state, then copy its archive to a destination path.
 */
namespace Melteria.Pacs {
    public interface ICurrentUserModalityRestriction {
        Task<string[]> GetAllowedModalitiesAsync(CancellationToken cancellationToken = default);
    }
    public interface IStudyArchiveJobClient {
        /// <summary>
        /// Returns the job id that the state and copy calls take.
        /// </summary>
        Task<string> StartArchiveJobAsync(string dicomStudyId, StudyDownloadType type, CancellationToken cancellationToken = default);
        Task<StudyArchiveJobState> GetJobStateAsync(string jobId, CancellationToken cancellationToken = default);
        Task<long> CopyJobArchiveToAsync(string jobId, string destinationPath, TimeSpan idleTimeout, CancellationToken cancellationToken = default);
    }
    public interface IStudyDownloadSpoolSweeper {
        Task SweepAsync();
    }
    public interface IStudySubscriptionNotifier {
        Task NotifyStudyEventAsync(Guid studyId, StudySubscriptionEvent eventType);
        Task NotifyArrivalAsync(Guid studyId);
        Task NotifySuspendedAsync(Guid studyId, bool isSuspended);
        /// <summary>
        /// With params, callers can pass any number of user ids, null ones included, without
        /// building an array.
        /// </summary>
        Task NotifyAssignedAsync(Guid studyId, params Guid?[] assignedUserIds);
        Task NotifyAiInvalidAsync(Guid studyId, string reason, Guid actionMakerUserId);
        Task NotifyAiFindingsDiscrepancyAsync(Guid studyId, string message);
        Task NotifyMultiRegionDetectedAsync(Guid studyId, string regions);
        Task NotifyStudyRetrievedAsync(Guid studyId, Guid requestedByUserId);
        Task NotifyStudyRetrievalFailedAsync(Guid studyId, Guid requestedByUserId, string reason);
        Task NotifyConsultRequestedAsync(Guid consultId, Guid studyId, Guid toUserId, string message, string fromUserDisplayName);
    }
}
namespace Melteria.Pacs.Security {
    public interface IUserAccessTokenProvider {
        Task<string> GetAuthorizationHeaderValueAsync(UserAccessTokenPurpose purpose);
    }
    /// <summary>
    /// Selects which token GetAuthorizationHeaderValueAsync returns the header value for.
    /// </summary>
    public enum UserAccessTokenPurpose {
        DicomAuth,
        DicomEngine,
    }
}
