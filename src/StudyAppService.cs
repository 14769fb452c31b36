/*
 * Application service for studies that holds no logic of its own: each method sends a query or
 * command through the mediator and hands back the handler's answer. Calls that take only an id
 * build the request object here. FluentResults results are turned into ResultDto with ToResultDto,
 * so failures reach the caller as a result, not as an exception. Paged and list queries return the
 * handler's DTO unchanged.
 */
using Mediator;
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;

namespace Melteria.Pacs;

public class StudyAppService : PacsAppService, IStudyAppService
{
    /// <summary>
    /// Set once in the constructor and shared by every call.
    /// </summary>
    private readonly IMediator Mediator;

    public StudyAppService(IMediator mediator)
    {
        Mediator = mediator;
    }

    public async Task<PagedResultDto<StudyDto>> GetListAsync(GetStudyListQuery input)
    {
        return await Mediator.Send(input).ConfigureAwait(false);
    }

    /// <summary>
    /// A failure stays inside the returned ResultDto together with its errors.
    /// </summary>
    public async Task<ResultDto<StudyDto>> GetAsync(Guid id)
    {
        return (await Mediator.Send(new GetStudyQuery { StudyId = id }).ConfigureAwait(false)).ToResultDto();
    }

    /// <summary>
    /// Sends the same query as GetAsync, but a failed result gives null through ValueOrDefault, and
    /// the error messages are lost.
    /// </summary>
    public async Task<StudyDto?> GetStudyByIdAsync(Guid id)
    {
        return (await Mediator.Send(new GetStudyQuery { StudyId = id }).ConfigureAwait(false)).ValueOrDefault;
    }

    public async Task<ResultDto<StudyDto>> GetByDicomIdAsync(string dicomStudyId)
    {
        // The DICOM engine's string id goes into the query's StudyId field.
        return (await Mediator.Send(new GetStudyByDicomIdQuery { StudyId = dicomStudyId }).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<PagedResultDto<StudyLogDto>> GetStudyLogAsync(GetStudyLogQuery input)
    {
        return await Mediator.Send(input).ConfigureAwait(false);
    }

    public async Task<List<string>> GetModalityListAsync()
    {
        return await Mediator.Send(new GetModalityListQuery()).ConfigureAwait(false);
    }

    public async Task<PagedResultDto<PatientHistoryStudyDto>> GetPatientHistoryListAsync(GetPatientHistoryListQuery input)
    {
        return await Mediator.Send(input).ConfigureAwait(false);
    }

    public async Task<PagedResultDto<StudyDto>> GetPriorStudiesAsync(PriorStudyRequestDto input)
    {
        // Handled by GetPriorStudies, which pages the patient's studies by study date.
        return await Mediator.Send(input).ConfigureAwait(false);
    }

    public async Task<ResultDto> MarkMultiRegionReviewedAsync(Guid studyId)
    {
        // This command takes the id through its constructor rather than an initializer.
        return (await Mediator.Send(new MarkMultiRegionReviewed(studyId)).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto<StudyDto>> UpdateAsync(UpdateStudyDto input)
    {
        // The DTO itself is the mediator request, so no command object is built here.
        return (await Mediator.Send(input).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto> ChangeStatusAsync(ChangeStudyStatusCommand input)
    {
        // This is the same command the download service sends to mark a study as Viewed.
        return (await Mediator.Send(input).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto> RollbackReportStatusAsync(Guid studyId)
    {
        return (await Mediator.Send(new RollbackReportStatusCommand { StudyId = studyId }).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto> AssignToUserAsync(AssignToUserCommand input)
    {
        return (await Mediator.Send(input).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto> ChangeListOfStudiesPriorityAsync(ChangeListOfStudiesPriorityCommand input)
    {
        return (await Mediator.Send(input).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto<bool>> ChangeBranchAsync(ChangeBranchCommand input)
    {
        return (await Mediator.Send(input).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto> SuspendAsync(SuspendStudyCommand input)
    {
        return (await Mediator.Send(input).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto> UnSuspendAsync(Guid studyId)
    {
        return (await Mediator.Send(new UnSuspendStudyCommand { StudyId = studyId }).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto> SetStudyNoteAsync(SetStudyNoteCommand input)
    {
        return (await Mediator.Send(input).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto<bool>> DeleteAsync(Guid id)
    {
        // Deletes by the study's Guid; DeleteDicomAsync below takes the DICOM engine's string id
        // instead.
        return (await Mediator.Send(new DeleteStudyCommand { StudyId = id }).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto> DeleteDicomAsync(string dicomStudyId)
    {
        return (await Mediator.Send(new DeleteDicomCommand { StudyId = dicomStudyId }).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto> AddDiagnosisAsync(AddStudyDiagnosisCommand input)
    {
        return (await Mediator.Send(input).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<PagedResultDto<StudyDiagnosisDto>> GetStudyDiagnosisAsync(Guid studyId)
    {
        return await Mediator.Send(new GetStudyDiagnosisQuery { StudyId = studyId }).ConfigureAwait(false);
    }

    public async Task<ResultDto<DiagnosisDto>> UpdateDiagnosisAsync(UpdateDiagnosisDto input)
    {
        // No ToResultDto here, because the handler already answers with a ResultDto.
        return await Mediator.Send(input).ConfigureAwait(false);
    }

    public async Task<ResultDto<bool>> AttachFileAsync(AttachFileToStudyCommand input)
    {
        return (await Mediator.Send(input).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto<bool>> AttachFilesToStudiesAsync(AttachFilesToStudiesCommand input)
    {
        return (await Mediator.Send(input).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto> DeleteFileAsync(DeleteFileFromStudyCommand input)
    {
        return (await Mediator.Send(input).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto<MergeStudiesValidationDto>> ValidateMergeStudiesAsync(ValidateMergeStudiesQuery input)
    {
        // Validation is a separate query, so a merge can be checked before MergeStudiesAsync is
        // called.
        return (await Mediator.Send(input).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto> MergeStudiesAsync(MergeStudiesCommand input)
    {
        return (await Mediator.Send(input).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto<SplitStudyPlanDto>> GetSplitPlanAsync(Guid studyId)
    {
        // The split plan comes from a query, and the split itself is done by SplitStudyCommand in
        // SplitStudyAsync.
        return (await Mediator.Send(new GetSplitPlanQuery(studyId)).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto> SplitStudyAsync(SplitStudyCommand input)
    {
        return (await Mediator.Send(input).ConfigureAwait(false)).ToResultDto();
    }
}
