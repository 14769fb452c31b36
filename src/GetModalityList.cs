/*
 * Returns the distinct modality values present across studies. Results are sorted alphabetically
 * and narrowed to the current user's allowed modalities when a restriction exists.
 */
using Mediator;
using Melteria.Pacs.Domain;
using Melteria.Pacs.Domain.Shared.Enums;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Melteria.Masterdata.Application.Contracts.DataFilterOptions;

namespace Melteria.Pacs;

public class GetModalityList : IQueryHandler<GetModalityListQuery, List<string>>
{
    private readonly IRepository<Study, Guid> Repository;

    private readonly ICurrentUserModalityRestriction ModalityRestriction;

    public GetModalityList(IRepository<Study, Guid> repository,
        ICurrentUserModalityRestriction modalityRestriction)
    {
        Repository = repository;
        ModalityRestriction = modalityRestriction;
    }

    public async ValueTask<List<string>> Handle(GetModalityListQuery query, CancellationToken cancellationToken)
    {
        var q = await Repository.GetQueryableAsync().ConfigureAwait(false);

        // PHI-scope enforcement: on a shared VNA repository, non-admin users
        // only see modality options for their branches.
        var allowedModalities = await ModalityRestriction.GetAllowedModalitiesAsync().ConfigureAwait(false);
        // A null or empty allowed list means no restriction, so every modality found in the
        // studies is returned.
        if (allowedModalities is { Length: > 0 })
        {
            q = q.Where(x => allowedModalities.Contains(x.Modality));
        }

        // Null and duplicate values collapse into one entry each through Distinct. Ordering
        // happens after deduplication. This query executes synchronously through ToList.
        var modalities = q
            .Select(x => x.Modality)
            .Distinct()
            .OrderBy(x => x)
            .ToList();
        return modalities;
    }

}
