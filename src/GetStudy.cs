/*
 * Loads one study by id and maps it to a DTO with its branch and settings. When the DTO lists
 * study files, each file's upload time is filled in from the matching file record's creation time.
 */
using Mediator;
using Melteria.Pacs.Domain;
using Melteria.Pacs.Domain.Shared.Enums;
using Volo.Abp.Domain.Entities.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Settings;

namespace Melteria.Pacs;

public class GetStudy : IQueryHandler<GetStudyQuery, FluentResults.Result<StudyDto>>
{
    private readonly IRepository<Study, Guid> Repository;

    private readonly IEntityCache<Branch, Guid> BranchCache;

    private readonly IRepository<Files, Guid> FilesRepository;

    private readonly ISettingProvider SettingProvider;

    public GetStudy(IRepository<Study, Guid> repository, IEntityCache<Branch, Guid> branchCache, IRepository<Files, Guid> filesRepository, ISettingProvider settingProvider)
    {
        Repository = repository;
        BranchCache = branchCache;
        FilesRepository = filesRepository;
        SettingProvider = settingProvider;
    }

    public async ValueTask<FluentResults.Result<StudyDto>> Handle(GetStudyQuery query, CancellationToken cancellationToken)
    {
        var study = await Repository.FirstOrDefaultAsync(x => x.Id == query.StudyId, cancellationToken).ConfigureAwait(false);
        if (study is null)
        {
            // A missing study is reported as a failed result rather than an exception.
            return FluentResults.Result.Fail<StudyDto>("Study is not exists");
        }
        var branch = await BranchCache.GetAsync(study.BranchId).ConfigureAwait(false);
        var studyDto = await StudyMapper.ToStudyDto(study, branch, SettingProvider).ConfigureAwait(false);

        // Enrich study files with actual upload dates from the Files table
        if (studyDto.StudyFiles?.Any() == true)
        {
            // All file records for the listed paths are fetched in one query instead of one lookup
            // per file.
            var filePaths = studyDto.StudyFiles.Select(f => f.FilePath).ToList();
            var fileRecords = await FilesRepository.GetListAsync(f => filePaths.Contains(f.FilePath), cancellationToken: cancellationToken).ConfigureAwait(false);
            // Several records can share a path. Only the first record in each group supplies the
            // upload time, so duplicates cannot break the dictionary.
            var filesByPath = fileRecords.GroupBy(f => f.FilePath).ToDictionary(g => g.Key, g => g.First().CreationTime);

            foreach (var file in studyDto.StudyFiles)
            {
                // Files that have no matching record keep whatever UploadedAt value the mapper
                // produced.
                if (filesByPath.TryGetValue(file.FilePath, out var uploadDate))
                {
                    file.UploadedAt = uploadDate;
                }
            }
        }

        return studyDto;
    }
}
