/*
 * Attaches catalogued diagnoses to a study. The study is loaded with its details. The diagnosis
 * records whose ids the command lists are then queried, turned into StudyDiagnosis values and
 * handed to the study as one batch. A missing study fails the command, while ids with no matching
 * diagnosis record are simply left out.
 */
using FluentResults;

using Mediator;

using Melteria.Pacs.Entities;

using System.Threading;
using System.Threading.Tasks;

using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs
{
    public class AddDiagnosis : ICommandHandler<AddStudyDiagnosisCommand, Result>
    {
        private IRepository<Entities.Study, Guid> Repository;
        private IRepository<Diagnosis, Guid> DiagnosisRepository;

        public AddDiagnosis(IRepository<Entities.Study, Guid> repository
            , IRepository<Diagnosis, Guid> diagnosisRepository)
        {
            Repository = repository;
            DiagnosisRepository = diagnosisRepository;
        }

        public async ValueTask<Result> Handle(AddStudyDiagnosisCommand command, CancellationToken cancellationToken)
        {
            var study = await Repository.FindAsync(x => x.Id == command.StudyId, true, cancellationToken).ConfigureAwait(false);
            if (study == null)
            {
                return Result.Fail("study not found");
            }

            // The filter runs on the queryable, so only the requested diagnoses are read; for
            // example, ids [A, B] with only A stored pass one value to the study.
            List<StudyDiagnosis> studyDiagnoses = (await DiagnosisRepository.GetQueryableAsync().ConfigureAwait(false))
                .Where(d => command.diagnosisIds.Contains(d.Id))
                .Select(x => StudyDiagnosis.TryCreate(x.Id, x.Title, x.Details).ValueOrDefault).ToList();

            study.AddStudyDiagnoses(studyDiagnoses);

            return Result.Ok();
        }
    }
}
