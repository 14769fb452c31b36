/*
 * Exposes branch create, read, update, delete, log listing and select-list operations by sending
 * each request through the mediator to its handler and returning the handler's reply, with some
 * replies converted before returning.
 */
using Melteria.Masterdata.PagedResultToSelectTwo;
using Melteria.Pacs.Access;
using Melteria.Shared.Common;
using Mediator;
using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Melteria.Pacs.Pacs;


public class BranchAppService : PacsAppService, IBranchAppService
{

    private readonly IMediator Mediator;

    public BranchAppService(IMediator mediator)
    {
        Mediator = mediator;
    }

    public async Task<ResultDto<BranchDto>> CreateAsync(CreateBranchDto input)
    {
        // The delete and get results are wrapped with ToResultDto here, while create, update and list
        // results are returned as the handler produced them.
        return await Mediator.Send(input).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the delete command from the id alone; create and update instead send the caller's DTO
    /// itself as the mediator message.
    /// </summary>
    public async Task<ResultDto<bool>> DeleteAsync(Guid branchId)
    {
        return (await Mediator.Send(new DeleteBranchCommand(branchId)).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<ResultDto<BranchDto>> GetAsync(Guid branchId)
    {
        return (await Mediator.Send(new GetBranchQuery(branchId)).ConfigureAwait(false)).ToResultDto();
    }

    public async Task<PagedResultDto<BranchLogDto>> GetBranchLogListAsync(GetBranchLogQuery input)
    {
        return await Mediator.Send(input).ConfigureAwait(false);
    }

    public async Task<PagedResultDto<BranchDto>> GetListAsync(GetBranchesListQuery input)
    {
        return (await Mediator.Send(input).ConfigureAwait(false));
    }

    public async Task<ResultDto<BranchDto>> UpdateAsync(UpdateBranchDto input)
    {
        return (await Mediator.Send(input).ConfigureAwait(false));
    }
    public async Task<ResultDto<List<SelectTwoDto<Guid>>>> GetBranchesSelectTwoListAsync()
    {
        // Reuses the paged branch list query capped at 1000 rows and converts that page into
        // select-list entries, so branches past that count are not returned.
        return (await Mediator.Send(new GetBranchesListQuery()
        {
            MaxResultCount = 1000
        }).ConfigureAwait(false)).ToSelectTwoDto();
    }
}
