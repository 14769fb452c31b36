/*
 * Creates a saved filter for the signed-in user by passing the command's name, parameters, type
 * and default flag to UserFilterManager.CreateAsync. Any exception is returned as a failed Result
 * carrying its message.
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
/// Handler for saving user filters.
/// </summary>
public class SaveUserFilterCommandHandler(
    UserFilterManager userFilterManager,
    ICurrentUser currentUser) : ICommandHandler<SaveUserFilterCommand, Result>
{
    public async ValueTask<Result> Handle(SaveUserFilterCommand command, CancellationToken cancellationToken)
    {
        try
        {
            var userId = currentUser.GetId();
            await userFilterManager.CreateAsync(
                userId,
                command.FilterName,
                command.FilterParameters,
                command.FilterType,
                command.IsDefault).ConfigureAwait(false);
            // Success carries no value, so the caller does not get back anything that CreateAsync
            // produced, such as the new filter.
            return Result.Ok();
        }
        catch (Exception ex)
        {
            return Result.Fail(ex.Message);
        }
    }
}
