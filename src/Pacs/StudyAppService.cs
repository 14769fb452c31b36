using Mediator;
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;

namespace Melteria.Pacs;

public class StudyAppService : PacsAppService, IStudyAppService
{
    private readonly IMediator Mediator;

    public StudyAppService(IMediator mediator)
    {
        Mediator = mediator;
    }

    public async Task<PagedResultDto<StudyDto>> GetListAsync(GetStudyListQuery input)
    {
        return await Mediator.Send(input).ConfigureAwait(false);
    }

    public async Task<ResultDto<StudyDto>> GetAsync(Guid id)
    {
        return (await Mediator.Send(new GetStudyQuery { StudyId = id }).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<StudyDto?> GetStudyByIdAsync(Guid id)
    {
        return (await Mediator.Send(new GetStudyQuery { StudyId = id }).ConfigureAwait(false)).ValueOrDefault;
    }

    public async Task<ResultDto<StudyDto>> GetByDicomIdAsync(string dicomStudyId)
    {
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
        return await Mediator.Send(input).ConfigureAwait(false);
    }

    public async Task<ResultDto> MarkMultiRegionReviewedAsync(Guid studyId)
    {
        return (await Mediator.Send(new MarkMultiRegionReviewed(studyId)).ConfigureAwait(false)).ToResultDto();
    }
}
