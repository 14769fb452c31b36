/*
 * Background job over SendToPortalJobArgs whose constructor stores the current tenant accessor, a
 * mediator and the study application service in fields.
 */
using Melteria.Pacs.JobArgs;
using Mediator;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Json;
using Melteria.Pacs;
using Melteria.Pacs.Pacs;
using Melteria.Pacs.Commands;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs.Workers;

public partial class SendToPortalJob : AsyncBackgroundJob<SendToPortalJobArgs>, ITransientDependency
{
    #region fields
    private IStudyAppService StudyAppService;
    private IMediator Mediator;
    private ICurrentTenant CurrentTenant;
    #endregion
    
    /// <summary>
    /// The job is registered as transient, so each resolution builds a new instance with its own
    /// injected references.
    /// </summary>
    public SendToPortalJob(ICurrentTenant currentTenant, IMediator mediator, IStudyAppService studyAppService)
    {
        CurrentTenant = currentTenant;
        Mediator = mediator;
        this.StudyAppService = studyAppService;
    }
}
