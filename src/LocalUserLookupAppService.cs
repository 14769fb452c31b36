/*
 * Application service that forwards local-user lookups to the mediator, which dispatches each
 * query by its type to a handler. The list and log queries go to GetLocalUsersList and
 * GetLocalUserLogList, and the two select-list queries go to GetLocalUsersSelectTwoList and
 * GetConsultableUsersSelectTwoList. Paged results are returned as the handlers built them, while
 * the select-list results are FluentResults values converted by ToResultDto.
 */
using FluentResults;
using Melteria.Masterdata.PagedResultToSelectTwo;
using Melteria.Shared.Common;
using Mediator;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Security.Claims;
using Melteria.Shared.Domain.Shared;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;


namespace Melteria.Pacs
{
    public partial class LocalUserLookupAppService :
        ApplicationService,
        ILocalUserLookupAppService
    {
        /// <summary>
        /// mediator: Simple in-process messaging with no dependencies
        /// </summary>
        private readonly IMediator Mediator;

        public LocalUserLookupAppService(
            IMediator mediator)
        {
            Mediator = mediator;
        }
        /// <summary>
        /// The caller's query, with its filter, sorting and paging values, is sent unchanged.
        /// </summary>
        public async Task<PagedResultDto<LocalUserDto>> GetLocalUsersListAsync(GetLocalUsersListQuery input)
        {
            var result = await Mediator.Send(input).ConfigureAwait(false);
            return result;
        }

        public async Task<PagedResultDto<LocalUserLogDto>> GetLocalUserLogListAsync(GetLocalUserLogListQuery input)
        {
            var result = await Mediator.Send(input).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Takes no input; a fresh query is sent on each call and the FluentResults Result is
        /// converted with ToResultDto.
        /// </summary>
        public async Task<ResultDto<List<SelectTwoDto<Guid>>>> GetLocalUsersSelectTwoListAsync()
        {
            var result = await Mediator.Send(new GetLocalUsersSelectTwoListQuery()).ConfigureAwait(false);
            return result.ToResultDto();
        }

        public async Task<ResultDto<List<SelectTwoDto<Guid>>>> GetConsultableUsersSelectTwoListAsync()
        {
            var result = await Mediator.Send(new GetConsultableUsersSelectTwoListQuery()).ConfigureAwait(false);
            return result.ToResultDto();
        }
    }
}
