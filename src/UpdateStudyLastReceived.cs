/*
 * Stamps a study's last-received time with the current UTC time. FindAsync returns null for an
 * unknown id, and the handler turns that into a failed result instead of an exception, so callers
 * can check the outcome.
 */
using System;
using System.Threading.Tasks;
using FluentResults;
using Mediator;
using Melteria.Pacs.Abstractions;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace Melteria.Pacs
{
    public class UpdateStudyLastReceived(IRepository<Study, Guid> Repository): ICommandHandler<SetLastReceived, Result>
    {
        public async ValueTask<Result> Handle(SetLastReceived command, CancellationToken cancellationToken)
        {
            var item = await Repository.FindAsync(command.StudyId, true, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (item == null)
            {
                return Result.Fail("study not found");
            }

            item.SetLastReceived(DateTime.UtcNow);
            return Result.Ok();
        }
    }
}
