/*
 * Adds the event's tenant and branch identifiers to the logging scope that the shared base handler
 * builds for branch-updated events.
 */
using System.Collections.Generic;
using Melteria.Masterdata.Branch;
using Melteria.Shared.Common;

namespace Melteria.Pacs;

public class BranchUpdatedDistributedEventHandler : DistributedEventHandlerBase<BranchUpdatedDistributedEventHandler, BranchUpdatedEto>
{
	protected override Dictionary<string, string> GetScopeInformation(BranchUpdatedEto eventData)
	{
		var scopeInformation = base.GetScopeInformation(eventData);
		// Dictionary.Add throws if the base scope already holds either key.
		scopeInformation.Add("TenantId", eventData.TenantId.ToString());
		scopeInformation.Add("BranchId", eventData.Id.ToString());
		return scopeInformation;
	}
}
