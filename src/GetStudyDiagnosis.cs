/*
 * Returns a study's diagnosis entries as a single unpaged result.
 */
using Mediator;
using Melteria.Pacs.Domain;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs;

public class GetStudyDiagnosis : IQueryHandler<GetStudyDiagnosisQuery, PagedResultDto<StudyDiagnosisDto>>
{
    private readonly IRepository<Study, Guid> Repository;

    public GetStudyDiagnosis(IRepository<Study, Guid> repository)
    {
        Repository = repository;
    }

    public async ValueTask<PagedResultDto<StudyDiagnosisDto>> Handle(GetStudyDiagnosisQuery query, CancellationToken cancellationToken)
    {
        // The repository's GetAsync throws when the id is unknown, so this handler produces no
        // failed result of its own.
        var study = await Repository.GetAsync(query.StudyId, cancellationToken: cancellationToken).ConfigureAwait(false);
        var diagnosisItems = study.GetStudyDiagnosis().Select(d => StudyMapper.ToStudyDiagnosisDto(d)).ToList();
        // TotalCount always equals the number of items returned, because no paging is applied.
        return new PagedResultDto<StudyDiagnosisDto>() { TotalCount = diagnosisItems.Count, Items = diagnosisItems };
    }

}
