/*
 * Forwards the statistics query to the mediator and returns the handler's list unchanged.
 */
using Melteria.Pacs.Studies.Shared;
using Volo.Abp.Application.Dtos;

namespace Melteria.Pacs.Statistics;

public partial class StudyStatisticsAppService
{
    public async Task<ListResultDto<StudyDto>> GetStudyStatisticsAsync(GetStudyStatisticsQuery input)
    {
        return await Mediator.Send(input).ConfigureAwait(false);
    }
}
