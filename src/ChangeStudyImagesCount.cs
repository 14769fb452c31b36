/*
 * Updates a study's image count, either by adding one or, when SeekTruth is set, by recounting
 * from the Orthanc server's instances of the study. The recount overrides the increment.
 */
using FluentResults;

using Mediator;

using Microsoft.Extensions.Logging;

using System.Threading;
using System.Threading.Tasks;

using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs
{
    public class ChangeStudyImagesCount : ICommandHandler<ChangeImagesCount, Result>
    {
        private readonly IRepository<Entities.Study, Guid> Repository;
        private readonly IOrthancClient OrthancClient;

        public ChangeStudyImagesCount(IRepository<Entities.Study, Guid> repository, IOrthancClient orthancClient, ILogger<ChangeStudyImagesCount> logger)
        {
            Repository = repository;
            OrthancClient = orthancClient;
        }

        public async ValueTask<Result> Handle(ChangeImagesCount command, CancellationToken cancellationToken)
        {
            // FindAsync with details returns null for an unknown id, and that fails the command.
            var study = await Repository.FindAsync(command.StudyId, true, cancellationToken).ConfigureAwait(false);

            if (study == null)
            {
                return Result.Fail("study not found");
            }

            study.SetImageCount(study.ImagesCount + 1);

            if (command.SeekTruth)
            {
                var instances = await OrthancClient.GetChildInstancesAsync(study.DicomStudyId).ConfigureAwait(false);

                // Each instance counts its frames, or 1 when NumberOfFrames is blank; for example,
                // instances with a blank value, "10" and another blank give 12. long.Parse throws
                // on a non-numeric value.
                long count = instances.Sum(x => string.IsNullOrWhiteSpace(x.MainDicomTags.NumberOfFrames) ? 1 : long.Parse(x.MainDicomTags.NumberOfFrames));

                study.SetImageCount(count);
            }

            return Result.Ok();
        }
    }
}
