// Stand-in for the maker's Melteria.Masterdata and Melteria.AccessManagement libraries (not served): branch events from the
// masterdata service, the base of their handlers, and the requests those handlers send, with small working handlers.
using FluentResults;
using Mediator;
using Melteria.Masterdata.Enums;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

namespace Melteria.Masterdata.Branch
{
    public class BranchCreatedEto
    {
        public Guid Id { get; set; }
        public Guid? TenantId { get; set; }
    }

    public class BranchUpdatedEto
    {
        public Guid Id { get; set; }
        public Guid? TenantId { get; set; }
    }

    public class BranchDeletedEto
    {
        public Guid Id { get; set; }
        public Guid? TenantId { get; set; }
    }

    /// <summary>Runs <see cref="ProcessEventAsync"/> in a logging scope that <see cref="GetScopeInformation"/> fills.</summary>
    public abstract class DistributedEventHandlerBase<THandler, TEto> : IDistributedEventHandler<TEto>, ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
        protected IMediator Mediator => LazyServiceProvider.LazyGetRequiredService<IMediator>();
        protected ILogger<THandler> Logger => LazyServiceProvider.LazyGetRequiredService<ILogger<THandler>>();

        public async Task HandleEventAsync(TEto eventData)
        {
            using (Logger.BeginScope(GetScopeInformation(eventData)))
            {
                Logger.LogInformation("Handling {Event}", typeof(TEto).Name);
                await ProcessEventAsync(eventData);
            }
        }

        public virtual Task ProcessEventAsync(TEto eventData) => Task.CompletedTask;

        protected virtual Dictionary<string, string> GetScopeInformation(TEto eventData) =>
            new() { ["Handler"] = typeof(THandler).Name, ["Event"] = typeof(TEto).Name };
    }

    /// <summary>A branch's data could not be deleted because other data still refers to it.</summary>
    public class ReferencedEntityException : Error
    {
        public ReferencedEntityException(string message) : base(message) { }
    }

    /// <summary>Deletes the current tenant's rows that belong to the branches (those whose BranchId is one of them).</summary>
    public record DeleteDataByBranchQuery(List<Guid> BranchIds) : ICommand<Result<int>>;

    public class DeleteDataByBranchQueryHandler(InMemoryDataStore store, ICurrentTenant currentTenant) : ICommandHandler<DeleteDataByBranchQuery, Result<int>>
    {
        public ValueTask<Result<int>> Handle(DeleteDataByBranchQuery command, CancellationToken cancellationToken)
        {
            var deleted = 0;
            foreach (var (type, set) in store.Sets)
            {
                var branchId = type.GetProperty("BranchId");
                if (branchId == null || (branchId.PropertyType != typeof(Guid) && branchId.PropertyType != typeof(Guid?))) continue;
                lock (set)
                {
                    foreach (var entity in set.ToList().Where(e => (e is not IMultiTenant mt || mt.TenantId == currentTenant.Id)
                                                                   && branchId.GetValue(e) is Guid id && command.BranchIds.Contains(id)
                                                                   && e is not ISoftDelete { IsDeleted: true }))
                    {
                        if (entity is ISoftDelete) EntityPropertySetter.SetProperty(entity, nameof(ISoftDelete.IsDeleted), true);
                        else set.Remove(entity);
                        store.OnEntityChanged(entity);
                        deleted++;
                    }
                }
            }
            return ValueTask.FromResult(Result.Ok(deleted));
        }
    }
}

namespace Melteria.Masterdata.Enums
{
    public enum IntegrationTypeEnum
    {
        SendLastMExamToPacs = 1
    }
}

namespace Melteria.Masterdata.Integrations
{
    /// <summary>The branch's integration of the type, as configured under <c>Masterdata:Integrations:{branchId}</c>.</summary>
    public record IntegrationByBranchIdAndTypeQuery(Guid BranchId, IntegrationTypeEnum Type) : IQuery<Result<string>>;

    public class IntegrationByBranchIdAndTypeQueryHandler(IConfiguration configuration) : IQueryHandler<IntegrationByBranchIdAndTypeQuery, Result<string>>
    {
        public ValueTask<Result<string>> Handle(IntegrationByBranchIdAndTypeQuery query, CancellationToken cancellationToken)
        {
            var types = configuration.GetSection($"Masterdata:Integrations:{query.BranchId}").Get<string[]>() ?? [];
            return ValueTask.FromResult(types.Contains(query.Type.ToString())
                ? Result.Ok(query.Type.ToString())
                : Result.Fail<string>($"Branch {query.BranchId} has no {query.Type} integration."));
        }
    }
}

namespace Melteria.Masterdata.Pages
{
    /// <summary>The pages whose permissions are named "{page}.{...}".</summary>
    public sealed class Page
    {
        public static readonly Page Masterdata = new("Masterdata");
        public string Value { get; }
        private Page(string value) { Value = value; }
    }
}

namespace Melteria.Masterdata.Exporting
{
    public static class NamespaceMarker { }
}

namespace Melteria.Masterdata.Infraestructure.Constants
{
    public static class NamespaceMarker { }
}

namespace Melteria.AccessManagement
{
    /// <summary>Removes the permissions whose names start with the prefix from every role.</summary>
    public record DeletePagePermissionQueries(string PermissionNamePrefix) : ICommand<Result<int>>;

    public class DeletePagePermissionQueriesHandler(PermissionGrantStore store) : ICommandHandler<DeletePagePermissionQueries, Result<int>>
    {
        public ValueTask<Result<int>> Handle(DeletePagePermissionQueries command, CancellationToken cancellationToken) =>
            ValueTask.FromResult(Result.Ok(store.RevokeByPrefix(command.PermissionNamePrefix)));
    }
}

namespace Melteria.AccessManagement.Infrastructure.Constants
{
    public static class NamespaceMarker { }
}

namespace Melteria.Masterdata.Doctor
{
    public static class NamespaceMarker { }
}

namespace Melteria.Masterdata.ReferringDoctor
{
    public static class NamespaceMarker { }
}
