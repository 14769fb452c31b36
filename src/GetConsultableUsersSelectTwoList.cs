/*
 * Handles the mediator query for users the current user can pick: active local users other than
 * the caller, ordered by name and shaped as id/text pairs for a select list. The result is always
 * a successful Result, holding an empty list when nothing matches.
 */
using Mediator;
using Melteria.Masterdata.PagedResultToSelectTwo;
using FluentResults;
using System.Linq;
using System.Collections.Generic;
using Melteria.Shared.Domain.Shared;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.Users;
using System;
using System.Threading.Tasks;
using System.Threading;
using Volo.Abp;

namespace Melteria.Pacs
{
    public  class GetConsultableUsersSelectTwoList : IQueryHandler<GetConsultableUsersSelectTwoListQuery, Result<List<SelectTwoDto<Guid>>>>
    {
        private readonly IRepository<LocalUser, Guid> Repository;
        private readonly IAsyncQueryableExecuter AsyncExecuter;
        private readonly ICurrentUser CurrentUser;
        public GetConsultableUsersSelectTwoList(IRepository<LocalUser, Guid> repository, IAsyncQueryableExecuter asyncExecuter,ICurrentUser currentUser)
        {
            Repository = repository;
            AsyncExecuter = asyncExecuter;
            CurrentUser = currentUser;
        }
        public async ValueTask<Result<List<SelectTwoDto<Guid>>>> Handle(GetConsultableUsersSelectTwoListQuery query, CancellationToken cancellationToken)
        {
            // Captured once before the query so the filter compares against a fixed value.
            var currentUserId = CurrentUser.Id;
            var dbQuery = await Repository.GetQueryableAsync().ConfigureAwait(false);
           
            // Text is name and surname joined by one space, so name "A" and surname "B" give "A
            // B".
            var selectTwoData= await AsyncExecuter.ToListAsync(dbQuery
                .Where(x => x.IsActive == true && x.Id!=currentUserId)
                .OrderBy(p=>p.Name)
                .Select(x => new SelectTwoDto<Guid> { id = x.Id, text = $"{x.Name} {x.Surname}" }),
                cancellationToken)
                .ConfigureAwait(false);

            return Result.Ok(selectTwoData);
        }
    }
}
