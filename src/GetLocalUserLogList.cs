/*
 * Returns one page of the change log of a single local user. It selects that user by id, flattens
 * its Logs collection, then sorts, counts and pages the entries and maps each one to
 * LocalUserLogDto. An unknown user id yields a total of zero and an empty list.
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
    public class GetLocalUserLogList : IQueryHandler<GetLocalUserLogListQuery, Volo.Abp.Application.Dtos.PagedResultDto<LocalUserLogDto>>
    {
        private readonly IReadOnlyRepository<LocalUser, Guid> Repository;
        private readonly IAsyncQueryableExecuter AsyncExecuter;
        public GetLocalUserLogList(IReadOnlyRepository<LocalUser, Guid> repository, IAsyncQueryableExecuter asyncExecuter)
        {
            Repository = repository;
            AsyncExecuter = asyncExecuter;
        }

        public async ValueTask<Volo.Abp.Application.Dtos.PagedResultDto<LocalUserLogDto>> Handle(GetLocalUserLogListQuery query, CancellationToken cancellationToken)
        {
            var dbQuery = (await Repository.GetQueryableAsync().ConfigureAwait(false))
                .Where(x=>x.Id==query.LocalUserId)
                .SelectMany(x=>x.Logs);

            // Exactly one ordering is applied: newest first by CreationTime when Sorting is blank,
            // otherwise the caller's dynamic sort string.
            if(string.IsNullOrWhiteSpace(query.Sorting)){
                    dbQuery=dbQuery.OrderByIf(string.IsNullOrWhiteSpace(query.Sorting),"CreationTime DESC");
            }

            dbQuery=dbQuery
                    .OrderByIf(!string.IsNullOrWhiteSpace(query.Sorting), query.Sorting ?? "");

            // Counted before paging so the total covers all matching logs: 230 logs with SkipCount
            // 200 and MaxResultCount 50 give TotalCount 230 and 30 items.
            long TotalCount = await AsyncExecuter.LongCountAsync(dbQuery, cancellationToken).ConfigureAwait(false);

            dbQuery = dbQuery
               .PageBy(query.SkipCount, query.MaxResultCount);

            var list = await AsyncExecuter.ToListAsync(dbQuery, cancellationToken).ConfigureAwait(false);

            return  new Volo.Abp.Application.Dtos.PagedResultDto<LocalUserLogDto>(TotalCount, list.Select(x => x.ToLocalUserLogDto()).ToImmutableList());
        }
    }
}
