// Stand-in for ABP's entity-synchronization pieces of Volo.Abp.Ddd.Domain, the TenantCreatedEto of Volo.Abp.MultiTenancy
// and the Volo.Abp.Identity namespace (not served).
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp.Domain.Entities.Events.Distributed
{
    public interface IEntityEto<TKey> { TKey Id { get; } }

    [GenericEventName(Postfix = ".Created")]
    public class EntityCreatedEto<TEntityEto> { public TEntityEto Entity { get; set; } = default!; }

    [GenericEventName(Postfix = ".Updated")]
    public class EntityUpdatedEto<TEntityEto> { public TEntityEto Entity { get; set; } = default!; }

    [GenericEventName(Postfix = ".Deleted")]
    public class EntityDeletedEto<TEntityEto> { public TEntityEto Entity { get; set; } = default!; }

    /// <summary>
    /// Keeps a local copy of another service's entity: a created or updated event inserts the entity, or updates it when
    /// the event's version is newer than the local one; a deleted event deletes it unless ignored.
    /// </summary>
    public abstract class EntitySynchronizer<TEntity, TKey, TSourceEntityEto> :
        IDistributedEventHandler<EntityCreatedEto<TSourceEntityEto>>,
        IDistributedEventHandler<EntityUpdatedEto<TSourceEntityEto>>,
        IDistributedEventHandler<EntityDeletedEto<TSourceEntityEto>>,
        ITransientDependency
        where TEntity : class, IEntity<TKey>
        where TSourceEntityEto : IEntityEto<TKey>
    {
        protected IObjectMapper ObjectMapper { get; }
        protected IRepository<TEntity, TKey> Repository { get; }
        protected bool IgnoreEntityCreatedEvent { get; set; }
        protected bool IgnoreEntityUpdatedEvent { get; set; }
        protected bool IgnoreEntityDeletedEvent { get; set; }

        protected EntitySynchronizer(IObjectMapper objectMapper, IRepository<TEntity, TKey> repository)
        {
            ObjectMapper = objectMapper;
            Repository = repository;
        }

        public virtual Task HandleEventAsync(EntityCreatedEto<TSourceEntityEto> eventData) => TryCreateOrUpdateEntityAsync(eventData.Entity);

        public virtual Task HandleEventAsync(EntityUpdatedEto<TSourceEntityEto> eventData) => TryCreateOrUpdateEntityAsync(eventData.Entity);

        public virtual async Task HandleEventAsync(EntityDeletedEto<TSourceEntityEto> eventData)
        {
            if (IgnoreEntityDeletedEvent) return;
            var localEntity = await Repository.FindAsync(eventData.Entity.Id);
            if (localEntity != null) await Repository.DeleteAsync(localEntity);
        }

        protected virtual async Task TryCreateOrUpdateEntityAsync(TSourceEntityEto eto)
        {
            var localEntity = await Repository.FindAsync(eto.Id);
            if (localEntity == null)
            {
                if (IgnoreEntityCreatedEvent) return;
                await Repository.InsertAsync(await MapToEntityAsync(eto));
            }
            else
            {
                if (IgnoreEntityUpdatedEvent || !await IsEtoNewerAsync(eto, localEntity)) return;
                await MapToEntityAsync(eto, localEntity);
                await Repository.UpdateAsync(localEntity);
            }
        }

        protected virtual Task<bool> IsEtoNewerAsync(TSourceEntityEto eto, TEntity localEntity) =>
            Task.FromResult(eto is not IHasEntityVersion etoVersion || localEntity is not IHasEntityVersion localVersion
                            || etoVersion.EntityVersion > localVersion.EntityVersion);

        protected virtual Task<TEntity> MapToEntityAsync(TSourceEntityEto eto) => Task.FromResult(ObjectMapper.Map<TSourceEntityEto, TEntity>(eto));

        protected virtual Task MapToEntityAsync(TSourceEntityEto eto, TEntity localEntity)
        {
            ObjectMapper.Map(eto, localEntity);
            return Task.CompletedTask;
        }
    }
}

namespace Volo.Abp.MultiTenancy
{
    [EventName("abp.multi_tenancy.tenant.created")]
    public class TenantCreatedEto
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public Dictionary<string, string> Properties { get; set; } = new();
    }
}

namespace Volo.Abp.Identity
{
    /// <summary>The namespace is imported by several handlers; nothing in it is used yet.</summary>
    public static class NamespaceMarker { }
}

namespace Volo.Abp.Identity
{
    /// <summary>The identity permissions, and the role names the program checks.</summary>
    public static class IdentityPermissions
    {
        public const string GroupName = "AbpIdentity";

        public static class RolePermissions
        {
            /// <summary>
            /// ABP's IdentityPermissions has no RolePermissions class and no admin role name. Its
            /// nested classes, such as Roles and Users, hold permission names.
            /// </summary>
            public const string ADMIN_ROLE = "admin";
        }
    }
}
