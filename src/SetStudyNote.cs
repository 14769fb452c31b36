/*
 * Handles a command that replaces a study's note and appends a StudyUpdated log entry carrying the
 * current user and the study's branch name. A missing study returns a failed Result, but a missing
 * branch makes GetAsync throw.
 */
using System;
using FluentResults;
using Mediator;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;
using System.Threading.Tasks;
using System.Threading;

namespace Melteria.Pacs
{
    public class SetStudyNote : ICommandHandler<SetStudyNoteCommand, Result>
    {
        private IRepository<Study, Guid> Repository;
        private readonly ICurrentUser CurrentUser;
        private readonly IRepository<Branch, Guid> BranchRepository;


        public SetStudyNote(IRepository<Study, Guid> repository, ICurrentUser currentUser, IRepository<Branch, Guid> branchRepository)
        {
            Repository = repository;
            CurrentUser = currentUser;
            BranchRepository = branchRepository;
        }
        public async ValueTask<Result> Handle(SetStudyNoteCommand command, CancellationToken cancellationToken)
        {
            var study = await Repository.FindAsync(x => x.Id == command.StudyId, true, cancellationToken);
            if (study == null)
                return Result.Fail("study not found");
            // The branch is read before the note is set, so a missing branch stops the handler
            // before the study changes.
            var branch = await BranchRepository.GetAsync(x => x.Id == study.BranchId, cancellationToken: cancellationToken);
            study.SetStudyNote(command.StudyNote);
            // The first and last names are joined and trimmed, so a missing surname leaves no
            // trailing space in the logged display name.
            study.AddLog(StudyLog.Create(study.Id, CurrentUser.Id, CurrentUser.UserName,
                (CurrentUser.Name + " " + CurrentUser.SurName).Trim(),
                   StudyActionType.StudyUpdated, "Study Note Updated",
                   DateTime.UtcNow, branch.Name, study.Priority, study.StudyStatus));

            return Result.Ok();
        }
    }
}
