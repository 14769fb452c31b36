/*
 * Returns one page of local users for the mediator query. It applies an optional name filter and a
 * sort, takes the total count, then applies skip/take and maps each user to LocalUserDto.
 */
using Mediator;
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using System.Collections.Immutable;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp;
using FluentResults;
using Volo.Abp.Validation;

namespace Melteria.Pacs
{
    public class GetLocalUsersList : IQueryHandler<GetLocalUsersListQuery, Volo.Abp.Application.Dtos.PagedResultDto<LocalUserDto>>
    {
        private readonly IReadOnlyRepository<LocalUser, Guid> Repository;
        private readonly IAsyncQueryableExecuter AsyncExecuter;
        public GetLocalUsersList(IReadOnlyRepository<LocalUser, Guid> repository, IAsyncQueryableExecuter asyncExecuter)
        {
            Repository = repository;
            AsyncExecuter = asyncExecuter;
        }

        public async ValueTask<Volo.Abp.Application.Dtos.PagedResultDto<LocalUserDto>> Handle(GetLocalUsersListQuery query, CancellationToken cancellationToken)
        {
            // The filter is a substring match on Name only; a blank filter leaves all users in.
            var dbQuery =(await Repository.GetQueryableAsync().ConfigureAwait(false)).WhereIf(!query.Filter.IsNullOrWhiteSpace(),x=>x.Name.Contains(query.Filter));

            // The two conditions are opposites, so only one sort applies: newest first by
            // CreationTime when Sorting is null or empty, otherwise the caller's string.
            dbQuery=dbQuery
                .OrderByIf(query.Sorting.IsNullOrEmpty(),"CreationTime DESC")
                .OrderByIf(!query.Sorting.IsNullOrEmpty(),query.Sorting ?? "");
                

            // The count runs on the filtered, unpaged query, so it gives the full number of
            // matches for the pager.
            long TotalCount = await AsyncExecuter.LongCountAsync(dbQuery, cancellationToken).ConfigureAwait(false);

            dbQuery = dbQuery
               .PageBy(query.SkipCount, query.MaxResultCount);

            var list = await AsyncExecuter.ToListAsync(dbQuery, cancellationToken).ConfigureAwait(false);

            return  new Volo.Abp.Application.Dtos.PagedResultDto<LocalUserDto>(TotalCount, list.Select(x => x.ToLocalUserDto()).ToImmutableList());
        }
    }
}
