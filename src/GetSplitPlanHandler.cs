/*
 * Builds a split plan for a study. The plan groups the study's Orthanc series by resolved body
 * region and lists same-patient work-list items with no images as possible targets. It fails when
 * the study is missing or has no DICOM study id. It only reads data and does not change the study
 * or Orthanc.
 */
using FluentResults;
using Mediator;
using Melteria.Pacs.Domain;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs;

/// <summary>
/// Read-only query returning the split plan: how the study's Orthanc series group by
/// detected body region, plus candidate target WorkListItems from the same patient.
/// </summary>
public record GetSplitPlanQuery(Guid StudyId) : IQuery<Result<SplitStudyPlanDto>>;

public class GetSplitPlanHandler : IQueryHandler<GetSplitPlanQuery, Result<SplitStudyPlanDto>>
{
    private readonly IRepository<Study, Guid> _repository;
    private readonly IOrthancClient _orthancClient;

    public GetSplitPlanHandler(IRepository<Study, Guid> repository, IOrthancClient orthancClient)
    {
        _repository = repository;
        _orthancClient = orthancClient;
    }

    public async ValueTask<Result<SplitStudyPlanDto>> Handle(GetSplitPlanQuery query, CancellationToken cancellationToken)
    {
        var study = await _repository.FindAsync(query.StudyId, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (study is null)
        {
            return Result.Fail<SplitStudyPlanDto>("study not found");
        }

        // A null, empty or whitespace DICOM study id stops the query before Orthanc is called.
        if (string.IsNullOrWhiteSpace(study.DicomStudyId))
        {
            return Result.Fail<SplitStudyPlanDto>("study has no DICOM data");
        }

        var children = await _orthancClient.GetChildSeriesAsync(study.DicomStudyId).ConfigureAwait(false);

        // Each series is projected to its region, its instance count and a description. The
        // description prefers SeriesDescription over BodyPartExamined. Series whose region
        // resolves to null are dropped. For example, two series resolved to the same region with
        // 100 and 20 instances and descriptions "Ax" and "Ax" form one group with both ids,
        // ImageCount 120 and Descriptions "Ax".
        var groups = children
            .Select(s => new
            {
                Id = s.ID,
                Region = BodyRegionResolver.Resolve(s.MainDicomTags?.BodyPartExamined, s.MainDicomTags?.SeriesDescription),
                Count = (long)(s.Instances?.Count ?? 0),
                Description = s.MainDicomTags?.SeriesDescription ?? s.MainDicomTags?.BodyPartExamined ?? string.Empty
            })
            .Where(x => x.Region is not null)
            .GroupBy(x => x.Region!)
            .Select(g => new SplitRegionGroupDto
            {
                Region = g.Key,
                OrthancSeriesIds = g.Select(x => x.Id).ToList(),
                ImageCount = g.Sum(x => x.Count),
                Descriptions = string.Join(", ", g.Select(x => x.Description).Where(d => !string.IsNullOrWhiteSpace(d)).Distinct())
            })
            .ToList();

        // Candidate targets: WorkListItems of the same patient that have no images yet.
        var workItems = await _repository.GetListAsync(x =>
            x.DicomPatientId == study.DicomPatientId &&
            x.IsWorkListItem &&
            x.ImagesCount == 0 &&
            x.Id != study.Id, cancellationToken: cancellationToken).ConfigureAwait(false);

        // Missing accession numbers, modalities or descriptions on targets become empty strings.
        var candidates = workItems.Select(w => new SplitTargetDto
        {
            StudyId = w.Id,
            AccessionNumber = w.AccessionNumber ?? string.Empty,
            Modality = w.Modality ?? string.Empty,
            StudyDescription = w.StudyDescription ?? string.Empty
        }).ToList();

        return Result.Ok(new SplitStudyPlanDto
        {
            StudyId = study.Id,
            DicomStudyId = study.DicomStudyId,
            Regions = groups,
            CandidateWorkitems = candidates
        });
    }
}
