/*
 * Handles the command that marks one study's multi-region result as reviewed. It loads the study
 * with its details, lets the entity apply the change, then queues the update. A missing study
 * returns a failed result instead of throwing.
 */
using FluentResults;
using Mediator;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs;

public record MarkMultiRegionReviewed(Guid StudyId) : ICommand<Result>;

public class MarkMultiRegionReviewedHandler : ICommandHandler<MarkMultiRegionReviewed, Result>
{
    private readonly IRepository<Study, Guid> _repository;

    public MarkMultiRegionReviewedHandler(IRepository<Study, Guid> repository)
    {
        _repository = repository;
    }

    public async ValueTask<Result> Handle(MarkMultiRegionReviewed command, CancellationToken cancellationToken)
    {
        var study = await _repository.FindAsync(command.StudyId, true, cancellationToken).ConfigureAwait(false);
        if (study == null) return Result.Fail("study not found");

        study.MarkMultiRegionReviewed();
        // autoSave is false, so the row is written when the surrounding unit of work commits
        // rather than here.
        await _repository.UpdateAsync(study, false, cancellationToken).ConfigureAwait(false);
        return Result.Ok();
    }
}
