/*
 * Attaches one uploaded file to several studies at once. The command fails on a missing or empty
 * id list, on any id without a study, or on an invalid file, and all of these checks run before
 * any study changes. The file value is created once and shared by every study that lacks it.
 */
using FluentResults;

using Mediator;

using Melteria.Pacs.Entities;
using Melteria.Pacs.Localization;

using Microsoft.Extensions.Localization;

using System.Threading;
using System.Threading.Tasks;

using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs
{
    public class AttachFilesToStudies : ICommandHandler<AttachFilesToStudiesCommand, Result<bool>>
    {
        private readonly IRepository<Study, Guid> Repository;
        private readonly IStringLocalizer<PacsResource> L;

        public AttachFilesToStudies(IRepository<Study, Guid> repository, IStringLocalizer<PacsResource> localizer)
        {
            Repository = repository;
            L = localizer;
        }

        public async ValueTask<Result<bool>> Handle(AttachFilesToStudiesCommand command, CancellationToken cancellationToken)
        {
            if (command.studyIds == null || !command.studyIds.Any())
            {
                return Result.Fail<bool>(L["NoStudyIdsProvided"]);
            }

            var studies = await Repository.GetListAsync(
                x => command.studyIds.Contains(x.Id), cancellationToken: cancellationToken
            ).ConfigureAwait(false);

            // A duplicate id makes the counts differ, so ids [A, A] fail even though A exists.
            if (studies.Count != command.studyIds.Count)
            {
                return Result.Fail<bool>(L["OneOrMoreStudiesNotFound"]);
            }

            // The file is built only after the studies are checked, so an invalid file is reported
            // only when all studies exist.
            var fileResult = StudyFile.TryCreate(
                command.fileUploadDto.FileName,
                command.fileUploadDto.OriginalName,
                command.fileUploadDto.ContentType
            );

            if (fileResult.IsFailed)
            {
                return Result.Fail<bool>(fileResult.Errors);
            }

            foreach (var study in studies)
            {
                // Studies that already hold an equal file are skipped, yet all loaded studies are
                // still passed to UpdateManyAsync.
                if (!study.GetStudyFiles().Contains(fileResult.Value))
                {
                    study.AddStudyFile(fileResult.Value);
                }
            }

            await Repository.UpdateManyAsync(studies, cancellationToken: cancellationToken).ConfigureAwait(false);

            return Result.Ok(true);
        }
    }
}
