/*
 * Application service that receives a mediator through its constructor and keeps it in a read-only
 * field.
 */
using Mediator;
using Volo.Abp.Application.Services;

namespace Melteria.Pacs.Statistics;

public partial class StudyStatisticsAppService : ApplicationService, IStudyStatisticsAppService
{
    #region fields
    private readonly IMediator Mediator;
    #endregion

    public StudyStatisticsAppService(IMediator mediator)
    {
        Mediator = mediator;
    }
}
