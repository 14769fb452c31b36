/*
 * Lets an authenticated user send a consult request about a study to another user, and lets either
 * of the two participants read it back. RequestConsultAsync runs its checks in a fixed order:
 * first the recipient must be consultable, then the study must exist, then the domain factory must
 * accept the consult. Only after that does it insert the consult, append a log entry to the study
 * and notify the recipient. GetConsultAsync limits reads to the sender and the recipient, and
 * stamps the read time on the recipient's first view. Both methods build the result through
 * MapToDto, using a display name that falls back to the user name.
 */
using FluentResults;
using Melteria.Pacs.Pacs.Consult;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Melteria.Pacs.Pacs
{
    [Authorize]
    public class StudyConsultAppService : PacsAppService, IStudyConsultAppService
    {
        private readonly IRepository<StudyConsult, Guid> _consultRepository;
        private readonly IRepository<Study, Guid> _studyRepository;
        private readonly IRepository<Branch, Guid> _branchRepository;
        private readonly IRepository<LocalUser, Guid> _localUserRepository;
        private readonly IStudySubscriptionNotifier _notifier;

        public StudyConsultAppService(
            IRepository<StudyConsult, Guid> consultRepository,
            IRepository<Study, Guid> studyRepository,
            IRepository<Branch, Guid> branchRepository,
            IRepository<LocalUser, Guid> localUserRepository,
            IStudySubscriptionNotifier notifier)
        {
            _consultRepository = consultRepository;
            _studyRepository = studyRepository;
            _branchRepository = branchRepository;
            _localUserRepository = localUserRepository;
            _notifier = notifier;
        }

        /// <summary>
        /// The method is virtual so that ABP's interception can apply the permission check and the
        /// unit of work. Because of the unit of work, the consult insert and the study update
        /// commit together or not at all.
        /// </summary>
        [Authorize("Pacs.study.CanConsultAnotherDoctor")]
        [UnitOfWork]
        public virtual async Task<ResultDto<StudyConsultDto>> RequestConsultAsync(RequestConsultCommand command)
        {
            await CheckReadOnlyModeAsync();
            // The null-forgiving operator means a call with no user id throws
            // InvalidOperationException at this point.
            var fromUserId = CurrentUser.Id!.Value;

            var recipient = await _localUserRepository.FindAsync(command.ToUserId);
            // The recipient fails the check when it is missing, when IsActive is anything other
            // than exactly true, or when it holds none of the roles in ConsultRoles.All. All three
            // cases return the same error code.
            if (recipient == null || recipient.IsActive != true || !recipient.Roles.Any(r => ConsultRoles.All.Contains(r)))
            {
                return Result.Fail<StudyConsultDto>("Pacs:Consult:RecipientNotConsultable").ToResultDto();
            }

            var study = await _studyRepository.FindAsync(command.StudyId);
            if (study == null)
            {
                return Result.Fail<StudyConsultDto>("Pacs:Consult:StudyNotFound").ToResultDto();
            }

            // The recipient and study checks run first, so a factory failure is reported only when
            // both exist. Only the first error's message is surfaced; any other errors are
            // dropped.
            var creation = StudyConsult.TryCreate(GuidGenerator.Create(), command.StudyId, fromUserId, command.ToUserId, command.Message);
            if (creation.IsFailed)
            {
                return Result.Fail<StudyConsultDto>(creation.Errors.First().Message).ToResultDto();
            }

            var consult = creation.Value;
            await _consultRepository.InsertAsync(consult);

            // GetAsync throws when the branch is missing, and the exception propagates out of the
            // unit of work together with the consult inserted above.
            var branch = await _branchRepository.GetAsync(study.BranchId);
            study.AddLog(StudyLog.Create(
                study.Id,
                CurrentUser.Id,
                CurrentUser.UserName,
                $"{CurrentUser.Name} {CurrentUser.SurName}".Trim(),
                StudyActionType.ConsultRequested,
                "Consult requested from: " + recipient.UserName,
                DateTime.UtcNow,
                branch.Name,
                study.Priority,
                study.StudyStatus));
            await _studyRepository.UpdateAsync(study);

            // Name "Ana" with no surname gives "Ana " and trims to "Ana". When both are empty the
            // result trims to "", and the user name is used instead.
            var fromDisplayName = $"{CurrentUser.Name} {CurrentUser.SurName}".Trim();
            if (string.IsNullOrEmpty(fromDisplayName))
            {
                fromDisplayName = CurrentUser.UserName ?? string.Empty;
            }

            await _notifier.NotifyConsultRequestedAsync(consult.Id, study.Id, consult.ToUserId, consult.Message, fromDisplayName);

            return Result.Ok(MapToDto(consult, study, fromDisplayName)).ToResultDto();
        }

        public async Task<ResultDto<StudyConsultDto>> GetConsultAsync(Guid id)
        {
            var consult = await _consultRepository.FindAsync(id);
            if (consult == null)
            {
                return Result.Fail<StudyConsultDto>("Pacs:Consult:NotFound").ToResultDto();
            }

            var currentUserId = CurrentUser.Id!.Value;
            // A caller who is neither the sender nor the recipient gets the same NotFound code as
            // a missing consult, so the response does not reveal whether the id exists.
            if (consult.ToUserId != currentUserId && consult.FromUserId != currentUserId)
            {
                return Result.Fail<StudyConsultDto>("Pacs:Consult:NotFound").ToResultDto();
            }

            // Only the recipient's view sets ReadTime, and only the first time. The sender viewing
            // the consult, or a later view by the recipient, leaves ReadTime unchanged.
            if (consult.ToUserId == currentUserId && consult.ReadTime is null)
            {
                consult.MarkAsRead(DateTime.UtcNow);
                await _consultRepository.UpdateAsync(consult);
            }

            // The study and the sender may both be absent. MapToDto turns a null study into empty
            // strings, and a missing sender yields an empty name.
            var study = await _studyRepository.FindAsync(consult.StudyId);
            var fromUser = await _localUserRepository.FindAsync(consult.FromUserId);
            var fromUserName = fromUser == null ? string.Empty : $"{fromUser.Name} {fromUser.Surname}".Trim();
            if (string.IsNullOrEmpty(fromUserName))
            {
                fromUserName = fromUser?.UserName ?? string.Empty;
            }

            return Result.Ok(MapToDto(consult, study, fromUserName)).ToResultDto();
        }

        /// <summary>
        /// This is shared by both endpoints. The caller supplies the display name because the two
        /// endpoints resolve it from different sources.
        /// </summary>
        private static StudyConsultDto MapToDto(StudyConsult consult, Study? study, string fromUserName) => new()
        {
            Id = consult.Id,
            StudyId = consult.StudyId,
            StudyCode = study?.Code ?? string.Empty,
            PatientName = study?.PatientName ?? string.Empty,
            Modality = study?.Modality ?? string.Empty,
            FromUserId = consult.FromUserId,
            FromUserName = fromUserName,
            ToUserId = consult.ToUserId,
            Message = consult.Message,
            CreationTime = consult.CreationTime,
            ReadTime = consult.ReadTime,
        };
    }
}
