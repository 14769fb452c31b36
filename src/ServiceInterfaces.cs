namespace Melteria.Pacs {
    public interface ICurrentUserModalityRestriction {
        System.Threading.Tasks.Task<string[]> GetAllowedModalitiesAsync(System.Threading.CancellationToken cancellationToken = default);
    }
    public interface IStudyArchiveJobClient {
        System.Threading.Tasks.Task<string> StartArchiveJobAsync(string dicomStudyId, StudyDownloadType type, System.Threading.CancellationToken cancellationToken = default);
        System.Threading.Tasks.Task<StudyArchiveJobState> GetJobStateAsync(string jobId, System.Threading.CancellationToken cancellationToken = default);
        System.Threading.Tasks.Task<long> CopyJobArchiveToAsync(string jobId, string destinationPath, System.TimeSpan idleTimeout, System.Threading.CancellationToken cancellationToken = default);
    }
    public interface IStudyDownloadSpoolSweeper {
        System.Threading.Tasks.Task SweepAsync();
    }
    public interface IStudySubscriptionNotifier {
        System.Threading.Tasks.Task NotifyStudyEventAsync(System.Guid studyId, StudySubscriptionEvent eventType);
        System.Threading.Tasks.Task NotifyArrivalAsync(System.Guid studyId);
        System.Threading.Tasks.Task NotifySuspendedAsync(System.Guid studyId, bool isSuspended);
        System.Threading.Tasks.Task NotifyAssignedAsync(System.Guid studyId, params System.Nullable<System.Guid>[] assignedUserIds);
        System.Threading.Tasks.Task NotifyAiInvalidAsync(System.Guid studyId, string reason, System.Guid actionMakerUserId);
        System.Threading.Tasks.Task NotifyAiFindingsDiscrepancyAsync(System.Guid studyId, string message);
        System.Threading.Tasks.Task NotifyMultiRegionDetectedAsync(System.Guid studyId, string regions);
        System.Threading.Tasks.Task NotifyStudyRetrievedAsync(System.Guid studyId, System.Guid requestedByUserId);
        System.Threading.Tasks.Task NotifyStudyRetrievalFailedAsync(System.Guid studyId, System.Guid requestedByUserId, string reason);
        System.Threading.Tasks.Task NotifyConsultRequestedAsync(System.Guid consultId, System.Guid studyId, System.Guid toUserId, string message, string fromUserDisplayName);
    }
}
namespace Melteria.Pacs.Security {
    public interface IUserAccessTokenProvider {
        System.Threading.Tasks.Task<string> GetAuthorizationHeaderValueAsync(UserAccessTokenPurpose purpose);
    }
    public enum UserAccessTokenPurpose {
        DicomAuth,
        DicomEngine,
    }
}
