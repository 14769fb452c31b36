/*
 * Keeps a local copy of user records in step with created and updated user events from the
 * distributed event bus, then raises matching local events. The base synchronizer calls one of the
 * two MapToEntityAsync overloads: one builds a new LocalUser and the other overwrites a stored
 * one. Each handler override switches the ambient tenant to the event's tenant first, so that the
 * base repository work and the local publish both run under that tenant.
 */
using Melteria.Pacs.Reporting.WopiCore.Security;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Domain.Entities.Events.Distributed;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Local;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;

namespace Melteria.Pacs.EventHandlers
{
    public class LocalUserSynchronizer : EntitySynchronizer<LocalUser, Guid, LocalUserEto>
    {

        /// <summary>
        /// Used to re-announce each synchronized change in-process after the local copy has been
        /// written.
        /// </summary>
        private readonly ILocalEventBus LocalEventBus;
        private readonly ICurrentTenant CurrentTenant;
        private readonly ILogger<LocalUserSynchronizer> Logger;

        public LocalUserSynchronizer(IObjectMapper objectMapper, IRepository<LocalUser, Guid> repository, ILocalEventBus localEventBus, ICurrentTenant currentTenant, ILogger<LocalUserSynchronizer> logger) : base(objectMapper, repository)
        {
            LocalEventBus = localEventBus;
            CurrentTenant = currentTenant;
            Logger = logger;
            // Distributed deletion events are ignored, so a deleted user's local copy is never
            // removed by this synchronizer.
            IgnoreEntityDeletedEvent = true;
        }

        protected override Task<LocalUser> MapToEntityAsync(LocalUserEto eto)
        {


            // The record is keyed by the event's Id, so the local copy shares its identifier with
            // the source user.
            var entity = new LocalUser(eto.Id)
            {
                Email = eto.Email,
                Name = eto.Name,
                Surname = eto.Surname,
                IsActive = eto.IsActive,
                PhoneNumber = eto.PhoneNumber,
                UserName = eto.UserName,
                TenantId = eto.TenantId,
                CreatorId = eto.CreatorId,
                EntityVersion = eto.EntityVersion,
                LastModifierId = eto.LastModifierId,
                Roles = eto.Roles.ToArray()
            };

            return Task.FromResult(entity);
        }

        /// <summary>
        /// Every field is overwritten from the event, including TenantId and CreatorId, so the
        /// stored copy fully mirrors the latest event.
        /// </summary>
        protected override Task MapToEntityAsync(LocalUserEto eto, LocalUser localEntity)
        {
            localEntity.Email = eto.Email;
            localEntity.Name = eto.Name;
            localEntity.Surname = eto.Surname;
            localEntity.IsActive = eto.IsActive;
            localEntity.PhoneNumber = eto.PhoneNumber;
            localEntity.UserName = eto.UserName;
            localEntity.TenantId = eto.TenantId;
            localEntity.CreatorId = eto.CreatorId;
            localEntity.EntityVersion = eto.EntityVersion;
            localEntity.LastModifierId = eto.LastModifierId;
            localEntity.Roles = eto.Roles.ToArray();
            return Task.CompletedTask;
        }

        public override async Task HandleEventAsync(EntityCreatedEto<LocalUserEto> eventData)
        {
            // Disposing the scope restores the previous tenant once both the save and the publish
            // are done.
            using (CurrentTenant.Change(eventData.Entity.TenantId))
            {
                await base.HandleEventAsync(eventData).ConfigureAwait(false);
                // The event is built and published only after the base handler finishes, so a
                // failed save raises no LocalUserCreated.
                var localEventData = new LocalUserCreated(eventData.Entity.Id, eventData.Entity.TenantId, eventData.Entity.CreatorId);

                await LocalEventBus.PublishAsync(localEventData).ConfigureAwait(false);
                Logger.LogInformation("LocalUserCreated local event published with data {localEventData}", localEventData);
            }
        }

        public override async Task HandleEventAsync(EntityUpdatedEto<LocalUserEto> eventData)
        {
            using (CurrentTenant.Change(eventData.Entity.TenantId))
            {
                await base.HandleEventAsync(eventData).ConfigureAwait(false);

                // Update events carry LastModifierId where create events carry CreatorId.
                var localEventData = new LocalUserUpdated(eventData.Entity.Id, eventData.Entity.TenantId, eventData.Entity.LastModifierId);

                await LocalEventBus.PublishAsync(localEventData).ConfigureAwait(false);
                Logger.LogInformation("LocalUserUpdated local event published with data {localEventData}", localEventData);
            }

        }
    }
}
