/*
 * Deletes one of the signed-in user's saved filters by passing the command's filter id and the
 * current user id to UserFilterManager.DeleteAsync.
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
/// Handler for deleting user filters.
/// </summary>
public class DeleteUserFilterCommandHandler(
    UserFilterManager userFilterManager,
    ICurrentUser currentUser) : ICommandHandler<DeleteUserFilterCommand, Result>
{
    public async ValueTask<Result> Handle(DeleteUserFilterCommand command, CancellationToken cancellationToken)
    {
        try
        {
            var userId = currentUser.GetId();
            await userFilterManager.DeleteAsync(command.FilterId, userId).ConfigureAwait(false);
            return Result.Ok();
        }
        catch (Exception ex)
        {
            // Every exception is caught here, including one from GetId when no user is signed in,
            // and returned as a failed Result carrying only its message.
            return Result.Fail(ex.Message);
        }
    }
}
