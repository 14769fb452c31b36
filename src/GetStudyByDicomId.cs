/*
 * Finds a study by its DICOM study id and maps it, together with its cached branch, to a DTO. An
 * unmatched id returns a failed result.
 */
using FluentResults;
using Mediator;
using Melteria.Pacs.Domain;
using Volo.Abp.Domain.Entities.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Settings;

namespace Melteria.Pacs;

public class GetStudyByDicomId : ICommandHandler<GetStudyByDicomIdQuery, Result<StudyDto>>
{
    private readonly IRepository<Study, Guid> Repository;

    private readonly IEntityCache<Branch, Guid> BranchCache;
    private readonly ISettingProvider SettingProvider;
    public GetStudyByDicomId(IRepository<Study, Guid> repository, IEntityCache<Branch, Guid> branchCache, ISettingProvider settingProvider)
    {
        Repository = repository;
        BranchCache = branchCache;
        SettingProvider = settingProvider;
    }
    public async ValueTask<Result<StudyDto>> Handle(GetStudyByDicomIdQuery command, CancellationToken cancellationToken)
    {
        // The lookup compares the query's StudyId against DicomStudyId, not against the study's
        // Guid key.
        var study = await Repository.FindAsync(x => x.DicomStudyId == command.StudyId, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (study is null)
        {
            return Result.Fail<StudyDto>("study not found");
        }
        // The branch is read from the entity cache and passed to the mapper together with the
        // setting provider.
        var branch = await BranchCache.GetAsync(study.BranchId).ConfigureAwait(false);
        return Result.Ok(await StudyMapper.ToStudyDto(study, branch, SettingProvider).ConfigureAwait(false));
    }
}
