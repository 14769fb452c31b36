/*
 * Handles the command that flags a study's AI findings as pending, stamping the change with the
 * current time from the injected clock. A missing study yields a failed result rather than an
 * exception.
 */
using FluentResults;
using Mediator;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Timing;

namespace Melteria.Pacs;

public record MarkStudyAiPending(Guid StudyId) : ICommand<Result>;

public class MarkStudyAiPendingHandler : ICommandHandler<MarkStudyAiPending, Result>
{
    private readonly IRepository<Study, Guid> _repository;
    private readonly IClock _clock;
    public MarkStudyAiPendingHandler(IRepository<Study, Guid> repository, IClock clock)
    {
        _repository = repository;
        _clock = clock;
    }
    public async ValueTask<Result> Handle(MarkStudyAiPending command, CancellationToken cancellationToken)
    {
        var study = await _repository.FindAsync(command.StudyId, true, cancellationToken).ConfigureAwait(false);
        if (study == null) return Result.Fail("study not found");
        // The time comes from IClock rather than DateTime.Now, so it follows the application's
        // configured clock kind.
        study.MarkAiFindingsPending(_clock.Now);
        return Result.Ok();
    }
}
