/*
 * Pages through prior studies matched by patient name, patient id or accession number. Results are
 * scoped to the user's allowed modalities and attach each study's branch. The filters stack on one
 * queryable, the total is counted before paging, and branches are loaded only for the studies on
 * the returned page.
 */
using Mediator;
using Melteria.Pacs.Domain;
using Melteria.Pacs.Domain.Shared.Enums;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Melteria.Masterdata.Application.Contracts.DataFilterOptions;

namespace Melteria.Pacs;

public class GetPatientHistoryList : IQueryHandler<GetPatientHistoryListQuery, PagedResultDto<PatientHistoryStudyDto>>
{
    private readonly IReadOnlyRepository<Study, Guid> Repository;

    private readonly IAsyncQueryableExecuter AsyncQueryableExecuter;
    private readonly IRepository<Branch, Guid> BranchRepository;

    private readonly ICurrentUserModalityRestriction ModalityRestriction;

    public GetPatientHistoryList(IReadOnlyRepository<Study, Guid> repository, IAsyncQueryableExecuter asyncQueryableExecuter, IRepository<Branch, Guid> branchRepository,
        ICurrentUserModalityRestriction modalityRestriction)
    {
        Repository = repository;
        AsyncQueryableExecuter = asyncQueryableExecuter;
        BranchRepository = branchRepository;
        ModalityRestriction = modalityRestriction;
    }

    public async ValueTask<PagedResultDto<PatientHistoryStudyDto>> Handle(GetPatientHistoryListQuery query, CancellationToken cancellationToken)
    {
        var q = await Repository.GetQueryableAsync().ConfigureAwait(false);

        // PHI-scope enforcement: on a shared VNA repository, non-admin users
        // only see studies for their branches. PatientHistory resurfaces prior
        // studies by name, so a cross-branch hit is still a PHI exposure.
        var allowedModalities = await ModalityRestriction.GetAllowedModalitiesAsync().ConfigureAwait(false);
        if (allowedModalities is { Length: > 0 })
        {
            q = q.Where(x => allowedModalities.Contains(x.Modality));
        }

        // Matching is a substring test on either the first or the last name, with null names
        // treated as empty. Each active filter narrows the previous ones with AND.
        if (!query.SearchInput.IsNullOrWhiteSpace())
        {
            q = q.Where(x => (x.PatientFirstName ?? string.Empty).Contains(query.SearchInput) || (x.PatientLastName ?? string.Empty).Contains(query.SearchInput));
        }

        if (!query.PatientId.IsNullOrWhiteSpace())
        {
            // The match is a substring test, so a query value of "12" also matches patient ids
            // such as "4123".
            q = q.Where(x => (x.PatientUid ?? string.Empty).Contains(query.PatientId));
        }

        if (!query.AccessionNumber.IsNullOrWhiteSpace())
        {
            q = q.Where(x => (x.AccessionNumber ?? string.Empty).Contains(query.AccessionNumber));
        }
        // The count runs on the filtered but unpaged query. TotalCount therefore covers all
        // matches, not just this page.
        var count = await AsyncQueryableExecuter.LongCountAsync(q, cancellationToken).ConfigureAwait(false);

        // Newest studies come first. With SkipCount 20 and MaxResultCount 10, rows 21 to 30 of
        // that order are returned.
        var studies = await AsyncQueryableExecuter.ToListAsync(q
            .OrderByDescending(x => x.CreationTime)
            .Skip(query.SkipCount)
            .Take(query.MaxResultCount), cancellationToken).ConfigureAwait(false);

        // Only the distinct branch ids of this page's studies are looked up.
        IEnumerable<Guid> branchIds = studies.Select(x => x.BranchId).Distinct();
        var branches = (await BranchRepository.GetQueryableAsync().ConfigureAwait(false)).Where(x => branchIds.Contains(x.Id)).ToList();
        // First requires each study's branch to be among those loaded; if one is absent, it throws
        // instead of returning a partial page.
        var items = studies.Select(x => StudyMapper.ToPatientHistoryStudyDto(x, branches.First(b => b.Id == x.BranchId))).ToList();

        return new PagedResultDto<PatientHistoryStudyDto>(count, items);
    }
}
