using System;

namespace Melteria.Pacs;

/// <summary>
/// The record of one asynchronous study download.
///
/// This is a cache entry, not a row: it carries what a live request needs
/// in order to show progress and to name its file.
/// </summary>
public class StudyDownloadCacheItem
{
    public Guid RequestId { get; set; }

    public Guid StudyId { get; set; }

    public StudyDownloadType Type { get; set; }

    /// <summary>
    /// The study identity in the DICOM engine's own terms.
    /// </summary>
    public string DicomStudyId { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public Guid RequestedByUserId { get; set; }

    public StudyDownloadStatus Status { get; set; }

    /// <summary>The engine's job id, once one has been accepted.</summary>
    public string? EngineJobId { get; set; }

    public int Progress { get; set; }

    public long SizeBytes { get; set; }

    /// <summary>
    /// Where the finished archive was spooled on the PACS host.
    /// </summary>
    public string? SpoolPath { get; set; }

    public DateTime? StartedAt { get; set; }

    public DateTime? FetchedAt { get; set; }

    public string? FailureReason { get; set; }

    /// <summary>
    /// Queued, Building and Spooling count as active; every other status is settled.
    /// </summary>
    public bool IsInFlight()
    {
        return Status is StudyDownloadStatus.Queued
            or StudyDownloadStatus.Building
            or StudyDownloadStatus.Spooling;
    }

    /// <summary>
    /// "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public static string KeyFor(Guid requestId) => requestId.ToString("N");

    /// <summary>
    /// The active-work lookup key. Scoped to the user as well as the study.
    /// </summary>
    public static string DedupeKeyFor(Guid userId, Guid studyId, StudyDownloadType type) =>
        $"dedupe:{userId:N}:{studyId:N}:{(byte)type}";
}
