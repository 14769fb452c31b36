/*
 * Two command handlers load studies one at a time, change each through the study's own method, and
 * save it before moving to the next.
 */
using FluentResults;
using Mediator;
using Melteria.Pacs.Domain.Shared;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs.Features.Study.ChangeTransferStatus.v1;

/// <summary>Moves the studies to the transfer status.</summary>
public class ChangeStudyTransferStatus(IRepository<Entities.Study, Guid> studyRepository) : ICommandHandler<ChangeStudyTransferStatusCommand, Result>
{
    public async ValueTask<Result> Handle(ChangeStudyTransferStatusCommand command, CancellationToken cancellationToken)
    {
        var status = StudyTransferStatus.FromId(command.TransferStatusId);
        foreach (var studyId in command.StudyIds)
        {
            var study = await studyRepository.FindAsync(studyId, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (study == null)
            {
                // Stops at the first missing id after earlier studies in the list were already
                // updated, so the returned failure can leave a batch partly applied.
                return Result.Fail($"Study {studyId} not found.");
            }

            study.ApplyWorkflowStateTransition(status);
            await studyRepository.UpdateAsync(study, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        return Result.Ok();
    }
}

/// <summary>Applies to each study the change operations still pending on it.</summary>
public class UpdateStudiesOperation(IRepository<Entities.Study, Guid> studyRepository) : ICommandHandler<UpdateStudiesOperationCommand, Result>
{
    public async ValueTask<Result> Handle(UpdateStudiesOperationCommand command, CancellationToken cancellationToken)
    {
        foreach (var change in command.Studies)
        {
            // GetAsync throws when a study is absent instead of returning null, so this handler
            // has no not-found Result.
            var study = await studyRepository.GetAsync(change.StudyId, cancellationToken: cancellationToken).ConfigureAwait(false);
            foreach (var operation in change.PendingChangeOperations)
            {
                // Operations run in list order on the loaded study, all tagged with the command's
                // CorrelationId, and the study is saved once after all of them.
                study.ApplyChangeOperation(operation, command.CorrelationId);
            }

            await studyRepository.UpdateAsync(study, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        return Result.Ok();
    }
}
