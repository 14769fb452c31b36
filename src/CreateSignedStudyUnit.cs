// Stand-in for the RIS workflow's study units, which this program does not hold: signing a unit of a study is recorded in
// the program's log, after checking that the study exists.
using FluentResults;
using Mediator;
using Microsoft.Extensions.Logging;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs;

public class CreateSignedStudyUnit(IRepository<Study, Guid> repository, ILogger<CreateSignedStudyUnit> logger) : ICommandHandler<CreateSignedStudyUnitCommand, Result>
{
    public async ValueTask<Result> Handle(CreateSignedStudyUnitCommand command, CancellationToken cancellationToken)
    {
        var study = await repository.FindAsync(command.StudyId, false, cancellationToken).ConfigureAwait(false);
        if (study is null)
        {
            return Result.Fail("study not found");
        }

        logger.LogInformation("Study unit signed for study {StudyId} ({DicomStudyId})", study.Id, study.DicomStudyId);
        return Result.Ok();
    }
}
