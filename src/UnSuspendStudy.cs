/*
 * Handles the unsuspend command by loading the study by id with details, marking it unsuspended
 * and returning success; GetAsync throws rather than returning a failed result when no study
 * matches.
 */
using FluentResults;
using Mediator;
using Melteria.Pacs.Abstractions;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace Melteria.Pacs;

public class UnSuspendStudy(IRepository<Study, Guid> Repository) : ICommandHandler<UnSuspendStudyCommand, Result>
{
    public async ValueTask<Result> Handle(UnSuspendStudyCommand command, CancellationToken cancellationToken)
    {
        var entity = await Repository.GetAsync(x => x.Id == command.StudyId, true, cancellationToken: cancellationToken).ConfigureAwait(false);

        entity.MarkAsUnSuspended();

        return Result.Ok();
    }
}
