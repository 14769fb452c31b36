/*
 * Keeps a local user's restricted modality groups in step with a distributed event. The event's
 * tenant becomes current, the user is looked up by id, and the incoming group names are cleaned
 * before they are stored.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Melteria.UserManagement.PerformingPhysician;
using Microsoft.Extensions.Logging;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs.EventHandlers;

/// <summary>
/// Applies a performing physician's modality restriction, received as
/// <see cref="PerformingPhysicianModalityRestrictionEto"/>, to the matching <see cref="LocalUser"/>
/// of the event's tenant.
/// </summary>
public class PerformingPhysicianModalityRestrictionHandler
    : IDistributedEventHandler<PerformingPhysicianModalityRestrictionEto>, ITransientDependency
{
    private readonly IRepository<LocalUser, Guid> Repository;
    private readonly ICurrentTenant CurrentTenant;
    private readonly ILogger<PerformingPhysicianModalityRestrictionHandler> Logger;

    public PerformingPhysicianModalityRestrictionHandler(IRepository<LocalUser, Guid> repository, ICurrentTenant currentTenant, ILogger<PerformingPhysicianModalityRestrictionHandler> logger)
    {
        Repository = repository;
        CurrentTenant = currentTenant;
        Logger = logger;
    }

    public async Task HandleEventAsync(PerformingPhysicianModalityRestrictionEto eventData)
    {
        // Switching the tenant scopes the repository lookup to the event's tenant.
        using (CurrentTenant.Change(eventData.TenantId))
        {
            // FindAsync yields null for an unknown id, so a missing user is logged as a warning
            // and the event ends without error instead of throwing.
            var user = await Repository.FindAsync(x => x.Id == eventData.UserId).ConfigureAwait(false);
            if (user is null)
            {
                Logger.LogWarning("No LocalUser {UserId} for performing physician {PerformingPhysicianId}; modality restriction skipped.", eventData.UserId, eventData.PerformingPhysicianId);
                return;
            }

            // A null list becomes empty, blanks are dropped, and names are trimmed and then
            // deduplicated case-sensitively, so [" CT ", "CT", "", "ct"] gives ["CT", "ct"].
            var names = (eventData.ModalityGroupNames ?? new List<string>())
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Select(x => x.Trim())
                        .Distinct(StringComparer.Ordinal)
                        .ToArray();
            user.SetRestrictedModalityGroups(names);
            // autoSave writes the change at once, before the success message is logged.
            await Repository.UpdateAsync(user, autoSave: true).ConfigureAwait(false);
            Logger.LogInformation("LocalUser {UserId} restricted to modality groups [{Groups}].", eventData.UserId, string.Join(", ", names));
        }
    }
}
