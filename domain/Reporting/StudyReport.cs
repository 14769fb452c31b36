using Melteria.Pacs.Entities;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Local;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs.Reporting;

public enum ReportStatusEnum
{
    Published,
    Verified,
    Reverified,
    Corected
}

/// <summary>The report of a study: who created, verified and re-verified it, and its document's versions.</summary>
public class StudyReport : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    /// <summary>The study's DICOM id.</summary>
    public string StudyIdentifier { get; protected set; }

    /// <summary>The study's DICOM patient id.</summary>
    public string PatientIdentifier { get; protected set; }

    public Guid StudyId { get; set; }
    public string AccessionNumber { get; set; }
    public string StudyUID { get; set; }

    /// <summary>The report's document in WOPI storage.</summary>
    public string FileName { get; set; }

    public bool ReportCreated { get; protected set; }
    public Guid? ReportCreator { get; protected set; }
    public DateTime? ReportCreationDateTime { get; protected set; }
    public Guid? ReportVerifier { get; protected set; }
    public DateTime? ReportVerifiedDateTime { get; protected set; }
    public Guid? ReportReVerifier { get; protected set; }
    public DateTime? ReportReVerifiedDateTime { get; protected set; }

    /// <summary>A report is published once it exists; its versions tell whether it was verified.</summary>
    public ReportStatusEnum ReportStatus { get; protected set; }

    public ICollection<ReportVersion> ReportVersions { get; protected set; } = new List<ReportVersion>();

    public StudyReport()
    {
    }

    public static StudyReport Create(Guid id, string studyIdentifier, string patientIdentifier) =>
        new() { Id = id, StudyIdentifier = studyIdentifier, PatientIdentifier = patientIdentifier };

    /// <summary>Records the creator; the report's document is then made for its study (<see cref="ReportCreatedEvent"/>).</summary>
    public void MarkAsCreated(Guid userId, DateTime at)
    {
        ReportCreated = true;
        ReportCreator = userId;
        ReportCreationDateTime = at;
        AddLocalEvent(new StudyReportMarkedAsCreated(Id, StudyIdentifier, PatientIdentifier, TenantId));
    }

    public void SetReportVerifier(Guid userId, DateTime at)
    {
        ReportVerifier = userId;
        ReportVerifiedDateTime = at;
        ReportVersions.Add(new ReportVersion(FileName, ReportStatusEnum.Verified, userId, at));
    }

    public void SetReportReVerifier(Guid userId, DateTime at)
    {
        ReportReVerifier = userId;
        ReportReVerifiedDateTime = at;
        ReportVersions.Add(new ReportVersion(FileName, ReportStatusEnum.Reverified, userId, at));
    }
}

/// <summary>A saved state of the report's document.</summary>
public record ReportVersion(string ReportFileName, ReportStatusEnum ReportStatus, Guid? CreatorId, DateTime DateTime);

/// <summary>Raised by <see cref="StudyReport.MarkAsCreated"/>.</summary>
public record StudyReportMarkedAsCreated(Guid ReportId, string StudyIdentifier, string PatientIdentifier, Guid? TenantId);

/// <summary>A study's report was created: its document is to be made.</summary>
public record ReportCreatedEvent(Guid StudyId, string? TenantName);

/// <summary>Names the created report's document after its study and hands the study on in <see cref="ReportCreatedEvent"/>.</summary>
public class ReportCreatedEventRaiser(
    IRepository<StudyReport, Guid> reportRepository,
    IRepository<Study, Guid> studyRepository,
    ICurrentTenant currentTenant,
    ILocalEventBus localEventBus) : ILocalEventHandler<StudyReportMarkedAsCreated>, ITransientDependency
{
    public async Task HandleEventAsync(StudyReportMarkedAsCreated eventData)
    {
        using (currentTenant.Change(eventData.TenantId))
        {
            var study = await studyRepository.FirstOrDefaultAsync(x =>
                x.DicomStudyId == eventData.StudyIdentifier && x.DicomPatientId == eventData.PatientIdentifier).ConfigureAwait(false);
            if (study == null)
            {
                return;
            }

            var report = await reportRepository.GetAsync(eventData.ReportId).ConfigureAwait(false);
            report.FileName = study.AccessionNumber + ".docx";
            await localEventBus.PublishAsync(new ReportCreatedEvent(study.Id, currentTenant.Name)).ConfigureAwait(false);
        }
    }
}
