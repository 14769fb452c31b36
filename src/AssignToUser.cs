/*
 * Assigns a set of studies to a user, either for editing or by status-based permission, and saves
 * them in one batch. Every requested study must exist first. The edit path or the status path then
 * decides who may be assigned. Studies are changed and UpdateManyAsync is called only after every
 * check passes, so a failed check leaves all studies untouched.
 */
using FluentResults;

using Mediator;

using Melteria.Pacs.Entities;
using Melteria.Pacs.Localization;
using Melteria.Pacs.Permissions;

using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;

using System.Threading;
using System.Threading.Tasks;

using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

using static Volo.Abp.Identity.IdentityPermissions;

namespace Melteria.Pacs
{
    public class AssignToUser : ICommandHandler<AssignToUserCommand, Result>
    {
        private readonly IRepository<Entities.Study, Guid> Repository;
        private readonly ICurrentUser CurrentUser;
        private readonly IAuthorizationService AuthorizationService;
        private readonly IStringLocalizer<PacsResource> Localizer;

        public AssignToUser(IRepository<Study, Guid> repository
            , ICurrentUser currentUser
            , IAuthorizationService authorizationService
            , IStringLocalizer<PacsResource> localizer)
        {
            Repository = repository;
            CurrentUser = currentUser;
            AuthorizationService = authorizationService;
            Localizer = localizer;
        }

        public async ValueTask<Result> Handle(AssignToUserCommand command, CancellationToken cancellationToken)
        {
            List<Study> studies = await Repository.GetListAsync(x => command.studyIds.Contains(x.Id), true, cancellationToken).ConfigureAwait(false);

            // Duplicate ids also fail here: ids [A, A] load one study, and a count of 1 differs
            // from 2.
            if (studies.Count != command.studyIds.Count)
            {
                return Result.Fail(Localizer["NotFoundAllStudies"]);
            }

            if (command.assigneePermission == StudyAssigneePermissions.Edit)
            {
                // Admins may assign any user for editing; anyone else may only assign themselves
                // and must hold the edit permission.
                if (CurrentUser.IsInRole(RolePermissions.ADMIN_ROLE))
                {
                    foreach (var study in studies)
                    {
                        // The cast throws if userId is null, so the edit path requires a user id.
                        study.AssignToUserForEdit((Guid)command.userId);
                    }
                }
                else
                {
                    if ((Guid)command.userId != CurrentUser.Id || ! await AuthorizationService.IsGrantedAsync(PacsPermissions.EditPermission).ConfigureAwait(false))
                        return Result.Fail(Localizer["NotAuthorizedToEditReport"]);
                    foreach (var study in studies)
                    {
                        study.AssignToUserForEdit((Guid)CurrentUser.Id);
                    }
                }
            }
            else
            {
                // There is one permission check per distinct status: five studies in two statuses
                // cost two checks, and the first status not granted fails the whole command.
                foreach (var item in studies.DistinctBy(x => x.StudyStatus).ToList())
                {
                    // The permission checked is built from both the target user and the study
                    // status.
                    var permission = StudyStatusPermissionMapper.GetStudyStatusRelatedPermission((Guid)command.userId, item.StudyStatus);

                    if (!await AuthorizationService.IsGrantedAsync(permission).ConfigureAwait(false))
                    {
                        return Result.Fail(string.Format(Localizer["NotHaveAuthorityToAssignSomeReport"], item.StudyStatus));
                    }
                }

                foreach (var study in studies)
                {
                    study.AssignTo((Guid)command.userId);
                }
            }

            await Repository.UpdateManyAsync(studies, cancellationToken: cancellationToken).ConfigureAwait(false);

            return Result.Ok();
        }
    }
}
