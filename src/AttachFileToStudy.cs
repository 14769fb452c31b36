/*
 * Attaches one uploaded file to a single study. The study must exist and the upload fields must
 * form a valid StudyFile, otherwise the failure is returned. The file is added and the study saved
 * only when an equal file is not already attached.
 */
using FluentResults;

using Mediator;

using Melteria.Pacs.Entities;

using System.Threading;
using System.Threading.Tasks;

using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs
{
    public class AttachFileToStudy : ICommandHandler<AttachFileToStudyCommand, Result<bool>>
    {
        private readonly IRepository<Entities.Study, Guid> Repository;

        public AttachFileToStudy(IRepository<Entities.Study, Guid> repository)
        {
            Repository = repository;
        }

        public async ValueTask<Result<bool>> Handle(AttachFileToStudyCommand command, CancellationToken cancellationToken)
        {
            Study study = await Repository.FirstOrDefaultAsync(x => x.Id == command.studyId, cancellationToken).ConfigureAwait(false);

            if (study == null)
            {
                return Result.Fail<bool>("study is not exists");
            }

            var fileResult = StudyFile.TryCreate(command.fileUploadDto.FileName, command.fileUploadDto.OriginalName, command.fileUploadDto.ContentType);

            if (fileResult.IsFailed)
            {
                return Result.Fail<bool>(fileResult.Errors);
            }

            // Sending the same file again adds nothing and issues no update, yet still returns
            // Ok(true), because Contains relies on StudyFile equality.
            if (!study.GetStudyFiles().Contains(fileResult.Value))
            {
                study.AddStudyFile(fileResult.Value);

                await Repository.UpdateAsync(study, cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            return Result.Ok(true);
        }
    }
}
