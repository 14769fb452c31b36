/*
 * Handles a command that suspends a study, passing the command's missing-item flags and comment as
 * SuspendedData together with the current user's id. GetAsync throws for an unknown study, and a
 * run with no user id records Guid.Empty.
 */
using System;
using FluentResults;
using Mediator;
using Volo.Abp.Users;
using Volo.Abp.Domain.Repositories;
using System.Threading.Tasks;
using System.Threading;

namespace Melteria.Pacs
{
    public class SuspendStudy : ICommandHandler<SuspendStudyCommand, Result>
    {
        private readonly IRepository<Study, Guid> Repository;
        private readonly ICurrentUser CurrentUser;
        public SuspendStudy(IRepository<Study, Guid> repository, ICurrentUser currentUser)
        {
            Repository = repository;
            CurrentUser = currentUser;
        }
        public async ValueTask<Result> Handle(SuspendStudyCommand command, CancellationToken cancellationToken)
        {
            var study = await Repository.GetAsync(x=>x.Id==command.StudyId,includeDetails:true,cancellationToken:cancellationToken);
            
            // A suspended study is skipped by SendDicomToPatientPortal, which returns before any
            // portal delivery.
            study.MarkAsSuspended(new SuspendedData() { 
               MissingOldScans=command.MissingOldScans,
               MissingPatientHistoryOrReport=command.MissingPatientHistoryOrReport,
               MissingScanImages=command.MissingScanImages,
               Comment=command.Comment
            }, CurrentUser.Id ?? Guid.Empty);

            return Result.Ok();
        }
    }
}
