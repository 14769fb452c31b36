/*
 * Handles the study statistics query in three stages. It loads studies with details, filtering
 * them in one database query by doctors, status, modality, urgency, the caller's allowed
 * modalities, assignee, branch and several date ranges. It then loads the referenced users and
 * branches in one bulk fetch each, and maps every study to a StudyDto carrying user names. Each
 * filter is skipped when its query field is null or empty, so an empty query returns every study
 * the modality restriction admits.
 */
using Mediator;
using Melteria.Pacs.Studies.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.Settings;
using Volo.Abp.Users;
using static Melteria.Pacs.Permissions.PacsPermissions;

namespace Melteria.Pacs.Statistics.StudyStatistics;

public class GetStudies : IQueryHandler<GetStudyStatisticsQuery, ListResultDto<StudyDto>>
{
    private readonly IReadOnlyRepository<Study, Guid> Repository;
    private readonly IRepository<Branch, Guid> BranchRepository;
    private readonly IRepository<LocalUser, Guid> UsersRepository;
    private readonly ICurrentUser CurrentUser;
    private readonly IPermissionChecker PermissionChecker;
    private readonly IAsyncQueryableExecuter AsyncQueryableExecuter;
    private readonly ISettingProvider SettingProvider;
    private readonly ICurrentUserModalityRestriction ModalityRestriction;
    public GetStudies(
        IReadOnlyRepository<Study, Guid> repository,
        IAsyncQueryableExecuter asyncExecuter,
        IRepository<Branch, Guid> branchRepository,
        IRepository<LocalUser, Guid> usersRepository,
        ICurrentUser currentUser,
        IPermissionChecker permissionChecker,
        ILogger<GetStudyList> logger,
        IAsyncQueryableExecuter asyncQueryableExecuter,
        ISettingProvider settingProvider,
        ICurrentUserModalityRestriction modalityRestriction)
    {
        ModalityRestriction = modalityRestriction;
        Repository = repository;
        BranchRepository = branchRepository;
        UsersRepository = usersRepository;
        CurrentUser = currentUser;
        PermissionChecker = permissionChecker;
        AsyncQueryableExecuter = asyncQueryableExecuter;
        SettingProvider = settingProvider;
    }
    public async ValueTask<ListResultDto<StudyDto>> Handle(GetStudyStatisticsQuery query, CancellationToken cancellationToken)
    {
        // A null or empty array means no modality restriction; the matching filter clause then
        // admits every modality.
        var allowedModalities = await ModalityRestriction.GetAllowedModalitiesAsync().ConfigureAwait(false);
        // The repository's with-details queryable is used so that related data such as
        // StudyReadOnlyMetaData can be read after loading.
        var queryable = await Repository
            .WithDetailsAsync().ConfigureAwait(false);

        // A study passes the doctor filter when its verifier, reported-by, re-verifier or reporter
        // is in DoctorIds. A null id becomes Guid.Empty and only matches if DoctorIds contains
        // Guid.Empty. StudyStatus is compared through ToString(), so the query must carry the
        // exact enum member name. Every date bound is inclusive, and the report date bounds also
        // require a non-null timestamp. For example, a StartDate with no EndDate keeps studies
        // dated at or after StartDate.
        var studies = await AsyncQueryableExecuter.ToListAsync(
       queryable
      .Where(x =>
                (query.DoctorIds == null || query.DoctorIds.Count == 0 ||
                (query.DoctorIds.Contains(x.StudyReadOnlyMetaData.ReportVerifier ?? Guid.Empty) ||
                query.DoctorIds.Contains(x.StudyReadOnlyMetaData.ReportReportedBy ?? Guid.Empty) ||
                query.DoctorIds.Contains(x.StudyReadOnlyMetaData.ReportReVerifier ?? Guid.Empty) ||
                query.DoctorIds.Contains(x.StudyReadOnlyMetaData.ReportReporter ?? Guid.Empty))) &&
                (string.IsNullOrEmpty(query.StudyStatus) || x.StudyStatus.ToString() == query.StudyStatus) &&
                (string.IsNullOrEmpty(query.Modality) || x.Modality == query.Modality) &&
                (string.IsNullOrEmpty(query.Urgency) || x.StudyReadOnlyMetaData.ReportUrgency == query.Urgency) &&
                (allowedModalities == null || allowedModalities.Length == 0 || allowedModalities.Contains(x.Modality)) &&
                (query.StartDate.HasValue == false || x.StudyDateTimeAtOrigin >= query.StartDate) &&
                (query.EndDate.HasValue == false || x.StudyDateTimeAtOrigin <= query.EndDate) &&
                (query.AssignedId == null || query.AssignedId.Count == 0 || (x.AssignedUserId != null && query.AssignedId.Contains((Guid)x.AssignedUserId))) &&
                (query.BranchIds == null || query.BranchIds.Count == 0 || query.BranchIds.Contains(x.BranchId)) &&
                (query.StartReportCreateDate.HasValue == false || x.StudyReadOnlyMetaData.ReportCreationDateTime >= query.StartReportCreateDate) &&
                (query.EndReportCreateDate.HasValue == false || x.StudyReadOnlyMetaData.ReportCreationDateTime <= query.EndReportCreateDate) &&
                (query.StartReportReVerifyDate.HasValue == false || (x.StudyReadOnlyMetaData.ReportReVerifyDateTime >= query.StartReportReVerifyDate && x.StudyReadOnlyMetaData.ReportReVerifyDateTime != null)) &&
                (query.EndReportReVerifyDate.HasValue == false || (x.StudyReadOnlyMetaData.ReportReVerifyDateTime <= query.EndReportReVerifyDate && x.StudyReadOnlyMetaData.ReportReVerifyDateTime != null)) &&
                (query.StartReportVerifyDate.HasValue == false || (x.StudyReadOnlyMetaData.ReportVerificationDateTime >= query.StartReportVerifyDate && x.StudyReadOnlyMetaData.ReportVerificationDateTime != null)) &&
                (query.EndReportVerifyDate.HasValue == false || (x.StudyReadOnlyMetaData.ReportVerificationDateTime <= query.EndReportVerifyDate && x.StudyReadOnlyMetaData.ReportVerificationDateTime != null)) &&
                (query.StartReportReportDate.HasValue == false || x.StudyReadOnlyMetaData.ReportReportDateTime >= query.StartReportReportDate && x.StudyReadOnlyMetaData.ReportReportDateTime != null) &&
                (query.EndReportReportDate.HasValue == false || x.StudyReadOnlyMetaData.ReportReportDateTime <= query.EndReportReportDate && x.StudyReadOnlyMetaData.ReportReportDateTime != null)
                )).ConfigureAwait(false);

        // Collects every user id referenced as reporter, creator, verifier, re-verifier or
        // assignee, substituting Guid.Empty when one is missing. The list keeps duplicates; one
        // query then loads all matching users.
        var userIds = new List<Guid>();
        userIds.AddRange(studies.Select(x => x.StudyReadOnlyMetaData.ReportReporter ?? Guid.Empty));
        userIds.AddRange(studies.Select(x => x.StudyReadOnlyMetaData.ReportCreator ?? Guid.Empty));
        userIds.AddRange(studies.Select(x => x.StudyReadOnlyMetaData.ReportVerifier ?? Guid.Empty));
        userIds.AddRange(studies.Select(x => x.StudyReadOnlyMetaData.ReportReVerifier ?? Guid.Empty));
        userIds.AddRange(studies.Select(x => x.AssignedUserId ?? Guid.Empty));

        var usersList = (await UsersRepository.GetListAsync(x => userIds.Contains(x.Id)).ConfigureAwait(false));

        // This is a deferred sequence over the already loaded studies; it is enumerated when the
        // branch filter runs.
        var branchIds = studies.Select(x => x.BranchId);
        var branchQueryable = await BranchRepository
    .GetQueryableAsync().ConfigureAwait(false);
        // ToList runs the branch query synchronously, unlike the awaited study and user loads.
        var branches = branchQueryable.Where(b => branchIds.Contains(b.Id)).ToList();

        // One mapping task is started per study and all of them are awaited together; Task.WhenAll
        // keeps the studies' order. First throws InvalidOperationException if a study's BranchId
        // has no loaded branch.
        return new ListResultDto<StudyDto>(
            (await Task.WhenAll(studies
            .Select(x => StudyMapper.ToStudyDtoWithUserNames(x
            , branches.First(b => b.Id == x.BranchId)
            , usersList, SettingProvider))).ConfigureAwait(false)).ToList());
    }
}
