/*
 * Sets one priority on a list of studies, all or nothing. If any id has no study, or repeated ids
 * make the counts differ, the command fails before any study is touched. Otherwise each loaded
 * study gets the command's priority.
 */
using FluentResults;

using Mediator;

using Melteria.Pacs.Entities;

using System.Threading;
using System.Threading.Tasks;

using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs
{
    public class ChangeListOfStudiesPriority : ICommandHandler<ChangeListOfStudiesPriorityCommand, Result>
    {
        private readonly IRepository<Entities.Study, Guid> Repository;

        public ChangeListOfStudiesPriority(IRepository<Entities.Study, Guid> repository)
        {
            Repository = repository;
        }

        public async ValueTask<Result> Handle(ChangeListOfStudiesPriorityCommand command, CancellationToken cancellationToken)
        {
            List<Study> studies = await Repository.GetListAsync(x => command.StudyIds.Contains(x.Id), cancellationToken: cancellationToken).ConfigureAwait(false);

            // Example: ids [A, B, C] with C missing load two studies, and since 2 differs from 3,
            // none of them change.
            if (studies == null || studies.Count != command.StudyIds.Count)
            {
                return Result.Fail("study not found");
            }

            foreach (Study study in studies)
            {
                study.UpdatePriority(command.Priority);
            }

            return Result.Ok();
        }
    }
}
