/*
 * Returns the modality groups the current user is restricted to. It loads the local user record
 * once and keeps the array for the life of this scoped instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;

namespace Melteria.Pacs;

public class CurrentUserModalityRestriction : ICurrentUserModalityRestriction, IScopedDependency
{
    private readonly IReadOnlyRepository<LocalUser, Guid> Repository;
    private readonly ICurrentUser CurrentUser;

    public CurrentUserModalityRestriction(
        IReadOnlyRepository<LocalUser, Guid> repository,
        ICurrentUser currentUser)
    {
        Repository = repository;
        CurrentUser = currentUser;

    }
    /// <summary>
    /// Once set, even to an empty array, later calls return it without checking the user again.
    /// </summary>
    private string[]? cached;

    public async Task<string[]> GetAllowedModalitiesAsync(
        CancellationToken cancellationToken = default)
    {
        if (cached != null)
        {
            return cached;
        }

        if (CurrentUser.Id is null)
        {
           // A caller with no user id gets an empty list.
           return cached = Array.Empty<string>();
        }

        var user = await Repository.FindAsync(CurrentUser.Id.Value, true, cancellationToken).ConfigureAwait(false);
        // A user that is not found, or whose list is null, yields an empty array.
        var modalities = user?.RestrictedModalityGroups ?? Array.Empty<string>();
        return cached = modalities;
    }
}
