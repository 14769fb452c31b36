/*
 * Pages the studies of one DICOM patient id, newest study date first, and attaches each study's
 * branch and reports. The total is counted before paging, so it covers all of the patient's
 * studies, not just the page. Branches and reports are then fetched with one query each, for the
 * page only, and matched to the studies in memory.
 */
using Mediator;
using Melteria.Pacs.Reporting;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.Settings;

namespace Melteria.Pacs;

/// <summary>A page of the patient's studies, newest first, each with its reports.</summary>
public class GetPriorStudies(
    IReadOnlyRepository<Study, Guid> repository,
    IRepository<Branch, Guid> branchRepository,
    IRepository<StudyReport, Guid> reportRepository,
    IAsyncQueryableExecuter asyncExecuter,
    ISettingProvider settingProvider) : IQueryHandler<PriorStudyRequestDto, PagedResultDto<StudyDto>>
{
    public async ValueTask<PagedResultDto<StudyDto>> Handle(PriorStudyRequestDto query, CancellationToken cancellationToken)
    {
        var studies = (await repository.GetQueryableAsync().ConfigureAwait(false)).Where(x => x.DicomPatientId == query.PatientId);
        var totalCount = await asyncExecuter.LongCountAsync(studies, cancellationToken).ConfigureAwait(false);
        // A page number below 1 counts as 1. For example, page 3 with PageSize 20 skips 40 studies
        // and takes the next 20.
        var page = await asyncExecuter.ToListAsync(studies.OrderByDescending(x => x.StudyDate)
            .Skip((Math.Max(query.Page, 1) - 1) * query.PageSize).Take(query.PageSize), cancellationToken).ConfigureAwait(false);

        var branchIds = page.Select(x => x.BranchId).ToList();
        var branches = await branchRepository.GetListAsync(b => branchIds.Contains(b.Id), cancellationToken: cancellationToken).ConfigureAwait(false);
        var dicomStudyIds = page.Select(x => x.DicomStudyId).ToList();
        // Reports are matched by patient id and by the page's DICOM study ids, not by the study's
        // Guid.
        var reports = await reportRepository.GetListAsync(r => r.PatientIdentifier == query.PatientId && dicomStudyIds.Contains(r.StudyIdentifier),
            cancellationToken: cancellationToken).ConfigureAwait(false);
        var items = new List<StudyDto>();
        foreach (var study in page)
        {
            // First throws when a study's branch was not among the branches fetched.
            var dto = await study.ToStudyDto(branches.First(b => b.Id == study.BranchId), settingProvider).ConfigureAwait(false);
            // A study with no matching report gets an empty list.
            dto.StudyReports = reports.Where(r => r.StudyIdentifier == study.DicomStudyId).Select(r => r.MapToDto()).ToList();
            items.Add(dto);
        }

        return new PagedResultDto<StudyDto>(totalCount, items);
    }
}
