/*
 * Reacts to a branch-created event from the distributed event bus. It switches to the branch's
 * tenant and sends, through the mediator, a query for that branch's integration of type
 * SendLastMExamToPacs. The base class drives the call into ProcessEventAsync and asks
 * GetScopeInformation for extra properties about the event.
 */
using FluentResults;
using Melteria.AccessManagement;
using Melteria.AccessManagement.Infrastructure.Constants;
using Melteria.Masterdata.Branch;
using Melteria.Masterdata.Enums;
using Melteria.Masterdata.Exporting;
using Melteria.Masterdata.Infraestructure.Constants;
using Melteria.Masterdata.Integrations;
using Mediator;
using Microsoft.AspNetCore.Identity;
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
    public class BranchCreatedDistributedEventHandler 
        : DistributedEventHandlerBase<BranchCreatedDistributedEventHandler, BranchCreatedEto>
    {
        public async override Task ProcessEventAsync(BranchCreatedEto eventData)
        {
            // The using declaration keeps the event's tenant active until the method returns, so
            // the mediator query reads that tenant's data.
            using var tenantScope = CurrentTenant.Change(eventData.TenantId);

            var sendLocalLastMRequest = new IntegrationByBranchIdAndTypeQuery(eventData.Id, IntegrationTypeEnum.SendLastMExamToPacs);

            var sendLocalLastMResult = await Mediator.Send(sendLocalLastMRequest).ConfigureAwait(false);
            
        }

        /// <summary>
        /// Extends the base scope properties with the tenant and branch ids; Dictionary.Add throws
        /// if the base already set either key.
        /// </summary>
        protected override Dictionary<string, string> GetScopeInformation(BranchCreatedEto eventData)
        {
            var properties = base.GetScopeInformation(eventData);
            properties.Add("TenantId", eventData.TenantId.ToString());
            properties.Add("BranchId", eventData.Id.ToString());
            return properties;
        }
    }
}
