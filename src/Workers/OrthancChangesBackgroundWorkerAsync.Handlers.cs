/*
 * Feeds changes found by polling the DICOM engine into OrthancEventHandler, the same handler that
 * receives events the engine publishes, so both sources are processed alike. The three entry
 * points differ only in the change type they pass, and each change is handled in its own DI scope.
 */
using Melteria.Pacs.Enums;
using Melteria.Pacs.EventHandlers;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs.Workers
{
    public partial class OrthancChangesBackgroundWorkerAsync
    {
        private Task HandleNewStudyAsync(string studyId) => HandleChangeAsync(ChangeType.NewStudy, studyId);

        private Task HandleStableSeriesAsync(string seriesId) => HandleChangeAsync(ChangeType.StableSeries, seriesId);

        private Task HandleStableStudyAsync(string studyId) => HandleChangeAsync(ChangeType.StableStudy, studyId);

        /// <summary>A polled change is handled as the same change published by the DICOM engine, for the current tenant.</summary>
        private async Task HandleChangeAsync(ChangeType changeType, string resourceId)
        {
            // A fresh scope per change keeps scoped services from being shared between changes.
            using var scope = ServiceScopeFactory.CreateScope();
            // The current tenant's name is read in the new scope and sent as the event's source.
            var tenantName = scope.ServiceProvider.GetRequiredService<ICurrentTenant>().Name;
            await scope.ServiceProvider.GetRequiredService<OrthancEventHandler>()
                .HandleEventAsync(new OrthancEvent { data = new EventData { change_type = changeType, resource_id = resourceId }, source = tenantName })
                .ConfigureAwait(false);
        }
    }
}
