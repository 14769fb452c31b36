/*
 * Tracks one retrieval through Queued, Fetching and then Completed or Failed, with instance counts
 * for progress. A new request is Queued because that is the enum's zero value. The methods follow
 * the order MarkFetching, ReportProgress, then MarkCompleted or MarkFailed, but none checks the
 * current status.
 */
using FluentResults;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs
{
    public enum StudyRetrievalRequestStatus
    {
        Queued = 0,
        Fetching = 1,
        Completed = 2,
        Failed = 3
    }

    /// <summary>A user's request to pull a study's images from its branch's DICOM engine into the central one.</summary>
    public class StudyRetrievalRequest : CreationAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public Guid? TenantId { get; set; }
        public Guid StudyId { get; protected set; }
        public Guid BranchId { get; protected set; }
        public string BranchDicomStudyId { get; protected set; }
        public Guid RequestedByUserId { get; protected set; }
        public StudyRetrievalRequestStatus Status { get; protected set; }
        public int InstancesTotal { get; protected set; }
        public int InstancesDone { get; protected set; }
        public string? FailureReason { get; protected set; }
        public DateTime? FinishedAt { get; protected set; }

        protected StudyRetrievalRequest()
        {
        }

        /// <summary>
        /// Only the branch's study id is checked; a blank one yields a failed Result, otherwise the
        /// new request converts implicitly to a successful one.
        /// </summary>
        public static Result<StudyRetrievalRequest> TryCreate(Guid id, Guid studyId, Guid branchId, string branchDicomStudyId, Guid requestedByUserId)
        {
            if (string.IsNullOrWhiteSpace(branchDicomStudyId))
            {
                return Result.Fail("The study's id on the branch is required.");
            }

            return new StudyRetrievalRequest
            {
                Id = id, StudyId = studyId, BranchId = branchId, BranchDicomStudyId = branchDicomStudyId, RequestedByUserId = requestedByUserId
            };
        }

        public void MarkFetching(int instancesTotal)
        {
            Status = StudyRetrievalRequestStatus.Fetching;
            InstancesTotal = instancesTotal;
            InstancesDone = 0;
        }

        /// <summary>
        /// Sets the absolute count, not an increment: reporting 40 then 55 leaves 55.
        /// </summary>
        public void ReportProgress(int instancesDone) => InstancesDone = instancesDone;

        public void MarkCompleted(DateTime at)
        {
            Status = StudyRetrievalRequestStatus.Completed;
            // Forces the count to the total, so 118 of 120 reported becomes 120 of 120.
            InstancesDone = InstancesTotal;
            FinishedAt = at;
        }

        public void MarkFailed(string reason, DateTime at)
        {
            Status = StudyRetrievalRequestStatus.Failed;
            // InstancesDone keeps its last reported value, so a failed request still shows how far
            // it got.
            FailureReason = reason;
            FinishedAt = at;
        }
    }
}
