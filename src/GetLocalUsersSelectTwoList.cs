/*
 * Handles the mediator query for a select list of all local users, with no active-user or caller
 * filter. Users are ordered by name and shaped as id/text pairs whose text is name and surname
 * joined by a space.
 */
using Melteria.Masterdata.PagedResultToSelectTwo;
using FluentResults;
using Mediator;
using System.Linq;
using System.Collections.Generic;
using Melteria.Shared.Domain.Shared;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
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
    public class GetLocalUsersSelectTwoList : IQueryHandler<GetLocalUsersSelectTwoListQuery, Result<List<SelectTwoDto<Guid>>>>
    {
        private readonly IRepository<LocalUser, Guid> Repository;
        private readonly IAsyncQueryableExecuter AsyncExecuter;
        public GetLocalUsersSelectTwoList(IRepository<LocalUser, Guid> repository, IAsyncQueryableExecuter asyncExecuter)
        {
            Repository = repository;
            AsyncExecuter = asyncExecuter;
        }
        public async ValueTask<Result<List<SelectTwoDto<Guid>>>> Handle(GetLocalUsersSelectTwoListQuery query, CancellationToken cancellationToken)
        {
            var dbQuery = await Repository.GetQueryableAsync().ConfigureAwait(false);

            // The result is always Ok, holding an empty list when there are no users; users with
            // the same Name get no further order here.
            var selectTwoData = await AsyncExecuter.ToListAsync(dbQuery
                .OrderBy(p=>p.Name)
                .Select(x => new SelectTwoDto<Guid> { id = x.Id, text = $"{x.Name} {x.Surname}" }),
                cancellationToken)
                .ConfigureAwait(false);

            return Result.Ok(selectTwoData);
        }
    }
}
