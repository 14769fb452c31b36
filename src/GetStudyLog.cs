/*
 * Returns one page of the log entries that belong to a single study, mapped to DTOs through
 * StudyMapper. The logs are reached by filtering studies to the requested id and flattening their
 * Logs, so an unknown id yields an empty page with TotalCount 0.
 */
using Microsoft.Extensions.Logging;
using Melteria.Pacs.Application.Contracts;
using Melteria.Pacs.Application.Contracts.Study;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.ObjectMapping;
using System.Collections.Immutable;

namespace Melteria.Pacs
{
    public class GetStudyLog : Mediator.IQueryHandler<GetStudyLogQuery, Volo.Abp.Application.Dtos.PagedResultDto<StudyLogDto>>
    {
        private readonly IReadOnlyRepository<Study, Guid> Repository;
        private readonly IAsyncQueryableExecuter AsyncExecuter;

        public GetStudyLog(
            IReadOnlyRepository<Study, Guid> repository,
            IAsyncQueryableExecuter asyncExecuter)
        {
            Repository = repository;
            AsyncExecuter = asyncExecuter;
        }

        public async ValueTask<Volo.Abp.Application.Dtos.PagedResultDto<StudyLogDto>> Handle(GetStudyLogQuery query, CancellationToken cancellationToken)
        {
            var queryable = await Repository.GetQueryableAsync().ConfigureAwait(false);
            var dbQuery = queryable.Where(x => x.Id == query.StudyId).SelectMany(x => x.Logs);

            //Paging && Sorting
            if (string.IsNullOrWhiteSpace(query.Sorting))
            {
                // Without a client sort, the newest entries come first by CreationTime. This
                // default is applied before the count, while a client sort is applied after it.
                dbQuery = dbQuery.OrderByIf(string.IsNullOrWhiteSpace(query.Sorting), "CreationTime DESC");
            }
            // The count covers all of the study's log entries, independent of paging.
            var totalCount = await AsyncExecuter.CountAsync(dbQuery, cancellationToken).ConfigureAwait(false);


            dbQuery = dbQuery.OrderByIf(!string.IsNullOrWhiteSpace(query.Sorting), query.Sorting)
                            .PageBy(query.SkipCount, query.MaxResultCount);

            var entities = await AsyncExecuter.ToListAsync(dbQuery, cancellationToken).ConfigureAwait(false);

            var dtos = entities
                        .Select(x => StudyMapper.ToStudyLogDto(x)).ToImmutableList();
            return new Volo.Abp.Application.Dtos.PagedResultDto<StudyLogDto>(
                totalCount,
                dtos);
        }
    }
}
