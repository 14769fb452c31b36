/*
 * Carries the data for creating or refreshing one study, sent through the mediator and answered
 * with a Result holding the study DTO.
 */
using FluentResults;
using Mediator;
using Melteria.Pacs.DistributedEventArgs;
using Melteria.Shared.Domain.Shared;

namespace Melteria.Pacs;

public class CreateStudyCommand : ICommand<Result<StudyDto>>
{
    /// <summary>
    /// The handler looks studies up by this value across all tenants to choose between insert and
    /// update.
    /// </summary>
    public required string DicomStudyId { get; set; }
    public required string DicomPatientId { get; set; }
    public required DateTime StudyDate { get; set; }
    public required string StudyId { get; set; }
    public string? PatientId { get; set; }
    public string? PatientName { get; set; }
    public string? PatientSex { get; set; }
    public string? PatientMobile { get; set; }
    public string? PatientIdentityNumber { get; set; }
    public string? PatientEmail { get; set; }
    /// <summary>
    /// Applied to a new study as given; on update it only fills a blank stored age.
    /// </summary>
    public string? PatientAge { get; set; }
    public string? SecondaryLanguagePatientName { get; set; }
    public string? Code { get; set; }
    public string? Institution { get; set; }
    public string? Comment { get; set; }
    public string? InsuranceCompanyName { get; set; }
    public string? AccessionNumber { get; set; }
    public string? ReferringPhysician { get; set; }
    /// <summary>
    /// Used by the handler only as the last assignment fallback, through the physician's assigned
    /// user.
    /// </summary>
    public Guid? ReferringPhysicianId { get; set; }
    public string? Modality { get; set; }
    public string? StudyDescription { get; set; }
    public string? MachineAeTitle { get; set; }
    /// <summary>
    /// This is nullable here, but the handler reads its value to load the branch, so it must be
    /// set.
    /// </summary>
    public Guid? Branch { get; set; }
    public PaymentStatus? PaymentStatus { get; set; }
    public long ImagesCount { get; set; }
    public bool? NotificationAllowed { get; set; }
    public bool IsWorkListItem { get; set; }
    public PriorityStatus Priority { get; set; }
    public bool SendToPortal { get; set; }
    public bool SendDicomToPortal { get; set; }
    public List<string> Diagnosis { get; set; }
    public string? StudyUid { get; set; }
    public LateralityEnum Laterality { get; set; }
    public string? PatientTitle { get; set; }
    public string? OrderCode { get; set; }
    public decimal ExamDurationInMinutes { get; set; }
    public string? ExamRoom { get; set; }
    public string? StudyNote { get; set; }
    public List<MedicalAttachedFileDto>? MedicalAttachedFiles { get; set; }
    /// <summary>
    /// Honoured only when the order-performer auto-assign setting parses as true.
    /// </summary>
    public Guid? PerformingPhysicianUserId { get; set; }
    /// <summary>
    /// Stays true unless an initializer sets it otherwise.
    /// </summary>
    public bool ReadyForDelivery { get; set; } = true;

    public CreateStudyCommand()
    {
    }
}
