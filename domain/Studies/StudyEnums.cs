/*
 * Defines the enums for study workflow, priority, laterality, multi-region state, log actions and
 * AI status. Where values are written explicitly they stay fixed when names are added;
 * StudyActionType has none, so its values follow declaration order.
 */
namespace Melteria.Pacs.Application
{
    /// <summary>
    /// The reporting status of a study. The order matters: every status from <see cref="Reported"/> on is a reported
    /// study. Several names stand for one status.
    /// </summary>
    public enum StudyStatus
    {
        New = 0,
        Postbonded = 1,
        LockedByReport = 2,
        ReportCreated = 3,
        /// <summary>
        /// A check such as status &gt;= Reported treats Reported (4) through Delivered (10) as
        /// reported, so a new status must be placed by its number, not its name.
        /// </summary>
        Reported = 4,
        Verified = 5,
        /// <summary>
        /// Aliases share a value: Verify, Verified and ReportVerified are all 5, so comparisons
        /// cannot tell them apart.
        /// </summary>
        Verify = Verified,
        ReportVerified = Verified,
        ReVerified = 6,
        Reverified = ReVerified,
        Reverify = ReVerified,
        Completed = 7,
        ReportAccepted = 8,
        Viewed = 9,
        Delivered = 10
    }
}

namespace Melteria.Pacs
{
    /// <summary>The study's status in the RIS workflow.</summary>
    public enum EStudyStatus
    {
        Scheduled = 0,
        Arrived = 1,
        Queued = 2,
        Archived = 3,
        Scanning = 4,
        Draft = 5,
        Accepted = 6,
        Final = 7,
        Printed = 8,
        PendingApproval = 9,
        ReportPrint = 10,
        Assessed = 11,
        Onhold = 12,
        TechnologistApprovalPending = 13,
        Cancelled = 14,
        Deleted = 15
    }

    public enum PaymentStatus
    {
        NotDelivered = 0,
        Due = 1,
        Partial = 2,
        Paid = 3
    }

    public enum PriorityStatus
    {
        Normal = 0,
        High = 1,
        Urgent = 2
    }

    public enum LateralityEnum
    {
        None = 0,
        Left = 1,
        Right = 2,
        Both = 3
    }

    public enum MultiRegionStatusEnum
    {
        None = 0,
        Detected = 1,
        Reviewed = 2,
        Split = 3
    }

    public enum StudyActionType
    {
        /// <summary>
        /// With no explicit values, NewStudyReceived is 0, UpdateStudy is 1 and so on, so inserting
        /// a name shifts the number of every later one.
        /// </summary>
        NewStudyReceived,
        UpdateStudy,
        StudyUpdated,
        StatusChanged,
        Rollback,
        StudyAssign,
        StudyUnAssign,
        PriorityChanged,
        PaymentStatusChanged,
        StudyNoteChanged,
        StudyFileAdded,
        StudyFileRemoved,
        FileUploaded,
        Suspended,
        Unsuspended,
        StudyDelete,
        DicomDeleted,
        StudyMerging,
        StudyForwardByAE,
        SentToPortal,
        ConsultRequested,
        MultiRegionDetected,
        UpdatedImageCount
    }
}

namespace Melteria.Pacs.Ai
{
    public enum AiFindingsStatusEnum
    {
        None = 0,
        Pending = 1,
        Claimed = 2,
        Completed = 3,
        Failed = 4
    }
}

namespace Melteria.Pacs.AiValidation
{
    public enum AiValidationStatusEnum
    {
        None = 0,
        Pending = 1,
        Held = 2,
        Valid = 3,
        Invalid = 4
    }
}
