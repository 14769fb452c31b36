/*
 * Marks one filter as the signed-in user's default by passing the filter id and the current user
 * id to UserFilterManager.SetAsDefaultAsync. Any exception, including one from GetId when no user
 * is signed in, becomes a failed Result with its message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Mediator;
using Melteria.Pacs.Application.Contracts.Filters;
using Melteria.Pacs.Domain.Filters;
using Volo.Abp.Users;

namespace Melteria.Pacs.Application.Filters;

/// <summary>
/// Handler for setting default user filter.
/// </summary>
public class SetDefaultUserFilterCommandHandler(
    UserFilterManager userFilterManager,
    ICurrentUser currentUser) : ICommandHandler<SetDefaultUserFilterCommand, Result>
{
    public async ValueTask<Result> Handle(SetDefaultUserFilterCommand command, CancellationToken cancellationToken)
    {
        try
        {
            var userId = currentUser.GetId();
            await userFilterManager.SetAsDefaultAsync(command.FilterId, userId).ConfigureAwait(false);
            return Result.Ok();
        }
        catch (Exception ex)
        {
            return Result.Fail(ex.Message);
        }
    }
}
