/*
 * Stores users' saved list filters and keeps their rules in UserFilterManager. Names are trimmed
 * and compared without regard to case within one user and filter type. Making a filter the default
 * first clears the flag on all of that user's filters of that type. Delete and set-default find a
 * filter by both its id and the user's id. FilterParameters is stored as given, without being
 * parsed.
 */
using Melteria.Pacs.Domain.Shared.Filters;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs.Domain.Shared.Filters
{
    /// <summary>The list a saved filter belongs to.</summary>
    public enum FilterType
    {
        /// <summary>
        /// The only member has the value 0, so default(FilterType) is Worklist.
        /// </summary>
        Worklist = 0
    }
}

namespace Melteria.Pacs.Domain.Filters
{
    /// <summary>A user's saved filter of a list: its name and the front end's filter parameters.</summary>
    public class UserFilter : CreationAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public Guid? TenantId { get; set; }
        public Guid UserId { get; protected set; }
        public string FilterName { get; protected set; }
        public string FilterParameters { get; protected set; }
        public FilterType FilterType { get; protected set; }
        /// <summary>
        /// The only property with a public setter, because the manager switches it on and off after
        /// creation.
        /// </summary>
        public bool IsDefault { get; set; }

        protected UserFilter()
        {
        }

        public UserFilter(Guid id, Guid userId, string filterName, string filterParameters, FilterType filterType, bool isDefault) : base(id)
        {
            UserId = userId;
            FilterName = filterName;
            FilterParameters = filterParameters;
            FilterType = filterType;
            IsDefault = isDefault;
        }
    }

    /// <summary>
    /// A user's filters of one type have distinct names and at most one default; a user reaches only their own filters.
    /// Failures are exceptions whose message is shown to the user.
    /// </summary>
    public class UserFilterManager(IRepository<UserFilter, Guid> repository) : DomainService
    {
        public async Task CreateAsync(Guid userId, string filterName, string filterParameters, FilterType filterType, bool isDefault)
        {
            if (string.IsNullOrWhiteSpace(filterName))
            {
                throw new UserFriendlyException("The filter needs a name.");
            }

            var filters = await GetFiltersAsync(userId, filterType).ConfigureAwait(false);
            // For example, with "Chest CT" already saved, a new name " chest ct " trims to "chest
            // ct", matches when case is ignored, and is refused.
            if (filters.Any(f => string.Equals(f.FilterName, filterName.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                throw new UserFriendlyException($"A filter named {filterName.Trim()} exists already.");
            }

            if (isDefault)
            {
                // Clears the flag on every loaded filter of this user and type before the new
                // default is inserted, so at most one stays default.
                ClearDefault(filters);
            }

            // The name is stored trimmed, which keeps the comparison above consistent; the
            // parameters are stored untouched.
            await repository.InsertAsync(new UserFilter(GuidGenerator.Create(), userId, filterName.Trim(), filterParameters, filterType, isDefault)).ConfigureAwait(false);
        }

        /// <summary>
        /// Gives null when none of the user's filters of this type is the default.
        /// </summary>
        public async Task<UserFilter?> GetDefaultFilterAsync(Guid userId, FilterType filterType) =>
            (await GetFiltersAsync(userId, filterType).ConfigureAwait(false)).FirstOrDefault(f => f.IsDefault);

        public async Task<IEnumerable<UserFilter>> GetFiltersAsync(Guid userId, FilterType filterType) =>
            await repository.GetListAsync(f => f.UserId == userId && f.FilterType == filterType).ConfigureAwait(false);

        public async Task DeleteAsync(Guid filterId, Guid userId)
        {
            // GetOwnAsync throws for a filter of another user, so only the owner can delete a
            // filter.
            await repository.DeleteAsync(await GetOwnAsync(filterId, userId).ConfigureAwait(false)).ConfigureAwait(false);
        }

        public async Task SetAsDefaultAsync(Guid filterId, Guid userId)
        {
            var filter = await GetOwnAsync(filterId, userId).ConfigureAwait(false);
            // Clearing comes before setting, because the cleared list can include this filter; in
            // the other order the new flag would be wiped.
            ClearDefault(await GetFiltersAsync(userId, filter.FilterType).ConfigureAwait(false));
            filter.IsDefault = true;
            await repository.UpdateAsync(filter).ConfigureAwait(false);
        }

        /// <summary>
        /// Both the id and the user must match, so another user's filter gets the same error as one
        /// that does not exist.
        /// </summary>
        private async Task<UserFilter> GetOwnAsync(Guid filterId, Guid userId) =>
            await repository.FindAsync(f => f.Id == filterId && f.UserId == userId).ConfigureAwait(false)
            ?? throw new UserFriendlyException("The filter does not exist.");

        private static void ClearDefault(IEnumerable<UserFilter> filters)
        {
            foreach (var filter in filters)
            {
                filter.IsDefault = false;
            }
        }
    }
}
