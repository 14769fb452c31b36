/*
 * Answers a paged study-list query by building one filtered LINQ query over studies, counting the
 * matches, then sorting and paging before loading related data. Filters are added in a fixed
 * order: date range and the cancelled/deleted exclusion, then the branch scope taken from the
 * caller's branch authority and the requested view type, then patient id, view-specific status
 * rules, and the caller's allowed modalities. After the page is loaded, branches and the users
 * each study refers to are fetched in one batch each and passed to StudyMapper to build DTOs. A
 * separate grouped query marks which patients on the page have more than one study. The incoming
 * query object is changed along the way, because BranchId and LoggedInBranchId are overwritten.
 */
using System.Collections.Immutable;
using AbpExt.BranchAuthority.Abstractions;
using Melteria.Masterdata.Application.Contracts;
using Melteria.Pacs.Domain;
using Melteria.Pacs.Domain.Enums;
using Melteria.Pacs.Domain.Shared.Helper;
using Melteria.Pacs.Enums;
using Melteria.Shared.Application;
using Melteria.Shared.Domain.Enums;
using Melteria.UserManagement.Domain;
using Melteria.UserManagement.Permissions;
using MelteRia.Application.Permissions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Melteria.Pacs.Application.Contracts;
using Melteria.Pacs.Application.Contracts.Study;
using Melteria.Pacs.Domain.BaseEntities;
using Melteria.UserManagement.Application.Contracts;
using Melteria.UserManagement.Shared.Settings;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.Security.Claims;
using Volo.Abp.Settings;
using DomainEnums = Melteria.UserManagement.Domain.Enums;

namespace Melteria.Pacs
{

    /// <summary>
    /// Handles GetStudyListQuery through Mediator. TotalCount covers every matching study, while
    /// Items holds only the requested page.
    /// </summary>
    public class GetStudyList : Mediator.IQueryHandler<GetStudyListQuery, Volo.Abp.Application.Dtos.PagedResultDto<StudyDto>>
    {
        /// <summary>
        /// Whether branch authority filtering is enforced even when a patient id is searched
        /// </summary>
        private bool EnforceBranchSwitch=false;

        /// <summary>
        /// Determines if branch filter should be ignored for patient id searches
        /// </summary>
        private bool IgnoreBranchFilter(GetStudyListQuery query)
        {
            // With enforcement off, any non-null patient id makes the later branch filter be
            // skipped, so that patient's studies from every branch are returned whatever the view
            // type.
            return query.PatinetId != null && !EnforceBranchSwitch;
        }
        private readonly IReadOnlyRepository<Study, Guid> Repository;
        private readonly IRepository<Branch, Guid> BranchRepository;
        private readonly IRepository<LocalUser, Guid> UsersRepository;
        private readonly Volo.Abp.Users.ICurrentUser CurrentUser;
        private readonly Volo.Abp.Authorization.Permissions.IPermissionChecker PermissionChecker;
        private readonly ILogger<GetStudyList> Logger;
        private readonly IAsyncQueryableExecuter AsyncQueryableExecuter;
        private readonly IBranchAuthorityStore BranchAuthorityStore;
        private readonly ICurrentAuthorityBranch CurrentAuthorityBranch;
        private readonly IAuthorizationService AuthorizationService;
        private readonly ISettingProvider SettingProvider;
        private readonly ICurrentUserModalityRestriction ModalityRestriction;
        public GetStudyList(
            IReadOnlyRepository<Study, Guid> repository,
            IRepository<Branch, Guid> branchRepository,
            IRepository<LocalUser, Guid> usersRepository,
            Volo.Abp.Users.ICurrentUser currentUser,
            Volo.Abp.Authorization.Permissions.IPermissionChecker permissionChecker,
            ILogger<GetStudyList> logger,
            IAsyncQueryableExecuter asyncQueryableExecuter,
            IBranchAuthorityStore branchAuthorityStore,
            ICurrentAuthorityBranch currentAuthorityBranch,
            IAuthorizationService authorizationService,
            ISettingProvider settingProvider,
            ICurrentUserModalityRestriction modalityRestriction)
        {
            ModalityRestriction = modalityRestriction;
            Repository = repository;
            BranchRepository = branchRepository;
            UsersRepository = usersRepository;
            CurrentUser = currentUser;
            PermissionChecker = permissionChecker;
            Logger = logger;
            AsyncQueryableExecuter = asyncQueryableExecuter;
            BranchAuthorityStore = branchAuthorityStore;
            CurrentAuthorityBranch = currentAuthorityBranch;
            AuthorizationService = authorizationService;
            SettingProvider = settingProvider;
        }

        public async ValueTask<Volo.Abp.Application.Dtos.PagedResultDto<StudyDto>> Handle(GetStudyListQuery query, CancellationToken cancellationToken)
        {
            try
            {
                // The filters below only compose the query. Nothing runs against the database
                // until the count and list calls further down.
                var queryable = await Repository.GetQueryableAsync().ConfigureAwait(false);
                // Apply date filters
                var studyDateFrom = query.StudyDateFrom;
                var studyDateTo = query.StudyDateTo;
                var matchCancelledStudies = query.MatchCancelledStudies;
                IQueryable<Study> dbQuery;
                // Both date bounds are inclusive. Unless cancelled studies are requested,
                // cancelled and deleted studies are also excluded.
                if (!matchCancelledStudies)
                    dbQuery = queryable.Where(x => (x.Status != EStudyStatus.Cancelled && x.Status != EStudyStatus.Deleted) && x.StudyDateTime >= studyDateFrom && x.StudyDateTime <= studyDateTo);
                else
                    dbQuery = queryable.Where(x => x.StudyDateTime >= studyDateFrom && x.StudyDateTime <= studyDateTo);

   
                // Handle sorting
                var sorting = query.Sorting.IfNullOrWhiteSpaceThen("urgency Desc, studyDateTime desc,studySort desc");

                // Rewrites user-name sort keys into the metadata properties that exist on Study.
                sorting = NormalizeSorting(sorting);

                // Fetched before the view type is checked, because the AllBranches and MyBranch
                // views need its reference branch ids.
                var branchReferences = await BranchAuthorityStore.GetBranchReferencesAsync();

                var ignoreBranchFilter = IgnoreBranchFilter(query);
                // Get total count before pagination
                long totalCount;


                // Set loggedInBranchId
                query.LoggedInBranchId = CurrentAuthorityBranch.CurrentBranchId ?? Guid.Empty;

                // For the two branch-wide views, any BranchId the client sent is replaced by the
                // caller's reference branches. If the caller has none, an empty page with
                // TotalCount 0 is returned before any query executes.
                if ((query.ViewType == DomainEnums.EUserBranchView.AllBranches || query.ViewType == DomainEnums.EUserBranchView.MyBranch) && !ignoreBranchFilter)
                {
                    query.BranchId = branchReferences.LoggedInReferenceBranchIds;
                    if (query.BranchId == null || query.BranchId.Length == 0)
                        return new Volo.Abp.Application.Dtos.PagedResultDto<StudyDto>();
                }

                // MyOwnBranch narrows the list to the single current branch. When there is no
                // current branch this is Guid.Empty, which matches only studies stored with an
                // empty branch id.
                if (query.ViewType == DomainEnums.EUserBranchView.MyOwnBranch)
                    query.BranchId = [query.LoggedInBranchId];


                dbQuery = dbQuery.WhereIf(query.PatinetId != null, x => x.PatientId == query.PatinetId);

                // A null BranchId leaves branches unrestricted. When a patient id search ignores
                // branches, even a list set just above is not applied.
                if (!ignoreBranchFilter && query.BranchId is not null)
                    dbQuery = dbQuery.Where(x => query.BranchId.Contains(x.BranchId));


                if (query.ViewType != null)
                {
                    // WorkList keeps only the statuses in the array below. Cancelled and Deleted
                    // are not in it, so they stay hidden here even when MatchCancelledStudies is
                    // set.
                    if (query.ViewType.Value == DomainEnums.EUserBranchView.WorkList)
                    {
                        var okToDisplayStatuses = new[]
                        {
                            EStudyStatus.Scheduled,
                            EStudyStatus.Arrived,
                            EStudyStatus.Queued,
                            EStudyStatus.Archived,
                            EStudyStatus.Scanning,
                            EStudyStatus.Draft,
                            EStudyStatus.Accepted,
                            EStudyStatus.Final,
                            EStudyStatus.Printed,
                            EStudyStatus.PendingApproval,
                            EStudyStatus.ReportPrint,
                            EStudyStatus.Assessed,
                            EStudyStatus.Onhold,
													EStudyStatus.TechnologistApprovalPending,
												};


                        dbQuery = dbQuery.Where(x => okToDisplayStatuses.Contains(x.Status));

                    }
                    else if (query.ViewType.Value == DomainEnums.EUserBranchView.MyReportPending)
                    {
                        // MyReportPending shows draft studies whose first assignee is the
                        // LoggedInUserId supplied on the query. Second and third assignees are not
                        // matched.
                        dbQuery = dbQuery.Where(x => x.Status == EStudyStatus.Draft && x.AssignedUserId == query.LoggedInUserId);

                    }

                }



                var allowedModalities = await ModalityRestriction.GetAllowedModalitiesAsync().ConfigureAwait(false);
                // A null or empty allowed list means no modality restriction. Otherwise only
                // studies whose modality is in the list remain.
                dbQuery = dbQuery.WhereIf(allowedModalities is { Length: > 0 }, x => allowedModalities.Contains(x.Modality));

                // Counted after all filters but before sorting and paging, so it is the total
                // across every page.
                totalCount = await AsyncQueryableExecuter.LongCountAsync(dbQuery, cancellationToken).ConfigureAwait(false);

                // Apply sorting
                dbQuery = dbQuery.OrderByIf(!string.IsNullOrWhiteSpace(sorting), sorting);

                // PageBy skips SkipCount rows and then takes MaxResultCount. For example, skip 20
                // and max 10 loads rows 21 to 30 in sorted order.
                var studies = await AsyncQueryableExecuter
                    .ToListAsync(dbQuery.PageBy(query.SkipCount, query.MaxResultCount), cancellationToken)
                    .ConfigureAwait(false);
                // These are the distinct patient ids of the loaded page only, and they feed the
                // history lookup below.
                var patientIds = studies.Select(s => s.PatientId).Distinct().ToList();
                var userAllowedBranches = await BranchAuthorityStore.GetUserAllowedBranchesAsync(
                    studies.Select(x => x.BranchId).Distinct().ToArray()).ConfigureAwait(false);

                // Get user IDs
                var userIds = studies
                    .SelectMany(x => new[]
                    {
                        x.StudyReadOnlyMetaData.ReportReporter ?? Guid.Empty,
                        x.StudyReadOnlyMetaData.ReportCreator ?? Guid.Empty,
                        x.StudyReadOnlyMetaData.ReportVerifier ?? Guid.Empty,
                        x.StudyReadOnlyMetaData.ReportReVerifier ?? Guid.Empty,
                        x.AssignedUserId ?? Guid.Empty,
                        x.SecondAssignedUserId ?? Guid.Empty,
                        x.ThirdAssignedUserId ?? Guid.Empty
                    })
                    .Where(x => x != Guid.Empty)
                    .Distinct()
                    .ToList();

                // Get branches and users
                var branchIds = studies.Select(b => b.BranchId);

                // Branches and users are each loaded once for the whole page, not per study, and
                // are then matched in memory.
                var branchQuery = await BranchRepository.GetQueryableAsync().ConfigureAwait(false);
                var branches = branchQuery.Where(x => branchIds.Contains(x.Id)).ToList();


                var usersList = await UsersRepository
                    .GetListAsync(x => userIds.Contains(x.Id), cancellationToken: cancellationToken)
                    .ConfigureAwait(false);

                // Each study must find its branch in the loaded list, because First throws
                // otherwise and the catch below turns that into a user-facing error. Task.WhenAll
                // returns results in the same order as studies, so the page's sort order is kept.
                var results = await Task.WhenAll(studies.Select(x =>
                            StudyMapper.ToStudyDtoWithUserNames(x,
                            branches.First(b => b.Id == x.BranchId),
                            usersList,SettingProvider)
                            )).ConfigureAwait(false);

                // OPTIMIZATION: Calculate patientHasHistory once for unique PatientIds
                // Instead of per study, query unique patient IDs once and map results
                var patientWithHistory = await GetPatientWithHistory(patientIds).ConfigureAwait(false);

                // Batch-assign PatientHasHistory
                results = results.Select(x =>
                {
                    // Membership means the patient has more than one study in the whole
                    // repository, not just within the current filters or date range.
                    x.PatientHasHistory = patientWithHistory.Contains(x.PatientId);
                    return x;
                }).ToArray();

                return new Volo.Abp.Application.Dtos.PagedResultDto<StudyDto>
                {
                    TotalCount = totalCount,
                    Items = results.ToImmutableList()
                };
            }
            catch (Exception ex)
            {
                // Every failure, cancellation included, is rethrown as a UserFriendlyException
                // whose message embeds the original message. The original exception is not
                // attached as an inner exception.
                throw new Volo.Abp.UserFriendlyException(
                    $"An error occurred while retrieving the study list: {ex.Message}");
            }
        }

        // Helper to normalize user fields inside Sorting
        private string NormalizeSorting(string sorting)
        {
            // For example, "reportVerifierName asc" becomes "StudyReadOnlyMetaData.ReportVerifier
            // asc", so the sort follows the stored user id, not the displayed name.
            if (sorting.Contains("reportVerifierName"))
            {
                sorting = sorting.Replace(
                    "reportVerifierName",
                    "StudyReadOnlyMetaData.ReportVerifier",
                    StringComparison.OrdinalIgnoreCase
                );
            }
            if (sorting.Contains("reportReVerifierName"))
            {
                sorting = sorting.Replace(
                    "reportReVerifierName",
                    "StudyReadOnlyMetaData.ReportReVerifier",
                    StringComparison.OrdinalIgnoreCase
                );
            }
            if (sorting.Contains("reportReporterName"))
            {
                sorting = sorting.Replace(
                    "reportReporterName",
                    "StudyReadOnlyMetaData.ReportReporter",
                    StringComparison.OrdinalIgnoreCase
                );
            }
            // Sort keys other than the three handled above pass through unchanged.
            return sorting;
        }

        /// <summary>
        /// Get unique patient IDs that have multiple studies (indicating history) for database
        /// </summary>
        private async Task<HashSet<string>> GetPatientWithHistory(List<string> patientIds)
        {
            // Opens a fresh query over all studies, without the handler's date, status, branch or
            // modality filters.
            var query = await Repository.GetQueryableAsync().ConfigureAwait(false);

            // Query unique patient IDs that have more than 1 study - run directly on DbSet
            var patientsWithHistory = query
                .Where(x => patientIds.Contains(x.PatientId))
                .GroupBy(x => x.PatientId)
                .Select(g => new { PatientId = g.Key, StudyCount = g.Count() })
                .Where(x => x.StudyCount > 1)
                .Select(x => x.PatientId)
                .ToList()
                .ToHashSet();

            // Grouping and counting are done by the query provider, and only patient ids with two
            // or more studies come back. A patient with a single study is therefore absent from
            // the set.
            return patientsWithHistory;
        }
    }
}
