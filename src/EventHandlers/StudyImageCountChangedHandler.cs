/*
 * Only writes an information log for each StudyImageCountChanged event, recording the study id,
 * the new image count and the tenant id. It reads no data, changes no tenant and saves nothing.
 */
using Volo.Abp.EventBus;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs.EventHandlers;

public class StudyImageCountChangedHandler :
    ILocalEventHandler<StudyImageCountChanged>,
    ITransientDependency
{
    private readonly ILogger<StudyImageCountChangedHandler> Logger;

    public StudyImageCountChangedHandler(
        ILogger<StudyImageCountChangedHandler> logger)
    {
        Logger = logger;
    }

    /// <summary>
    /// The body runs synchronously and returns an already completed task.
    /// </summary>
    public Task HandleEventAsync(StudyImageCountChanged eventData)
    {
        Logger.LogInformation(
            "Images count changed for study {StudyId}, new count: {ImagesCount}, TenantId: {TenantId}",
            eventData.StudyId, eventData.ImagesCount, eventData.TenantId);

        return Task.CompletedTask;
    }
}
