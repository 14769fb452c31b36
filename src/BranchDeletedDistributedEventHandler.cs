/*
 * Cleans up after a branch deleted on the distributed event bus. Under the branch's tenant it asks
 * the mediator to delete data tied to that branch. Only if that result carries no
 * ReferencedEntityException error does it send a second query with a permission-name prefix for
 * the branch's masterdata pages. GetScopeInformation adds the tenant and branch ids to the base
 * properties.
 */
using FluentResults;
using Melteria.AccessManagement;
using Melteria.AccessManagement.Infrastructure.Constants;
using Melteria.Masterdata.Branch;
using Melteria.Masterdata.Enums;
using Melteria.Masterdata.Exporting;
using Melteria.Masterdata.Infraestructure.Constants;
using Mediator;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Modularity;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;
using Page = Melteria.Masterdata.Pages.Page;

namespace Melteria.Pacs
{
    public class BranchDeletedDistributedEventHandler
    : DistributedEventHandlerBase<BranchDeletedDistributedEventHandler, BranchDeletedEto>
    {
        public async override Task ProcessEventAsync(BranchDeletedEto eventData)
        {
            // Switches to the event's tenant before any query, so both mediator calls work on that
            // tenant's data.
            CurrentTenant.Change(eventData.TenantId);

            var deleteBranchQuery = new DeleteDataByBranchQuery(new List<Guid> { eventData.Id });

            var deleteBranchResult = await Mediator.Send(deleteBranchQuery).ConfigureAwait(false);

            // A ReferencedEntityException error means the branch is still referenced, so its page
            // permissions are kept; any other outcome, including other errors, goes on to the
            // permission query.
            if (!deleteBranchResult.HasError<ReferencedEntityException>())
            {
                var deletePagePermissionNamesQuery = new DeletePagePermissionQueries($"{Page.Masterdata.Value}.{eventData.Id}.");

                await Mediator.Send(deletePagePermissionNamesQuery);
            }
        }

        protected override Dictionary<string, string> GetScopeInformation(BranchDeletedEto eventData)
        {
            var properties = base.GetScopeInformation(eventData);
            properties.Add("TenantId", eventData.TenantId.ToString());
            properties.Add("BranchId", eventData.Id.ToString());
            return properties;
        }
    }
}
