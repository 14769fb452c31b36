/*
 * Declares how one user asks another to look at a study, and the consult record that comes back
 * and can later be read by its id.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Services;

namespace Melteria.Pacs.Pacs.Consult;

/// <summary>
/// A plain class, not a Mediator command despite its name, so it serves only as the app service's
/// input. Message defaults to an empty string rather than null.
/// </summary>
public class RequestConsultCommand
{
    public Guid StudyId { get; set; }
    public Guid ToUserId { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class StudyConsultDto
{
    public Guid Id { get; set; }
    public Guid StudyId { get; set; }
    public string StudyCode { get; set; } = string.Empty;
    public string PatientName { get; set; } = string.Empty;
    public string Modality { get; set; } = string.Empty;
    public Guid FromUserId { get; set; }
    public string FromUserName { get; set; } = string.Empty;
    public Guid ToUserId { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime CreationTime { get; set; }
    public DateTime? ReadTime { get; set; }
}

/// <summary>Asking another user for a consult on a study.</summary>
public interface IStudyConsultAppService : IApplicationService
{
    Task<ResultDto<StudyConsultDto>> RequestConsultAsync(RequestConsultCommand command);
    Task<ResultDto<StudyConsultDto>> GetConsultAsync(Guid id);
}
