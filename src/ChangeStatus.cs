/*
 * Changes a study's status on behalf of the current user and schedules follow-up work. An
 * unchanged status returns at once. Otherwise the status is set, and AI validation is armed for
 * verified or re-verified studies when it is enabled. The study is then saved, and background jobs
 * are queued afterward for patient-portal delivery and for AI validation.
 */
using FluentResults;

using Mediator;

using Melteria.Pacs.JobArgs;

using Microsoft.AspNetCore.Http;

using System.Threading;
using System.Threading.Tasks;

using Volo.Abp.BackgroundJobs;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Settings;
using Volo.Abp.Users;

namespace Melteria.Pacs
{
    public class ChangeStatus : ICommandHandler<ChangeStudyStatusCommand, Result>
    {
        private readonly IRepository<Entities.Study, Guid> Repository;
        private readonly ICurrentUser CurrentUser;
        private readonly IMediator Mediator;
        private readonly ISettingProvider SettingProvider;
        private readonly IHttpContextAccessor HttpContextAccessor;
        private readonly IBackgroundJobManager BackgroundJobManager;

        public ChangeStatus(IRepository<Entities.Study, Guid> repository, ICurrentUser currentUser
            , IMediator mediator, ISettingProvider settingProvider
            , IHttpContextAccessor httpContextAccessor, IBackgroundJobManager backgroundJobManager)
        {
            Repository = repository;
            CurrentUser = currentUser;
            this.Mediator = mediator;
            SettingProvider = settingProvider;
            HttpContextAccessor = httpContextAccessor;
            BackgroundJobManager = backgroundJobManager;
        }

        public async ValueTask<Result> Handle(ChangeStudyStatusCommand command, CancellationToken cancellationToken)
        {
            // GetAsync throws instead of returning null when no study matches.
            var study = await Repository.GetAsync(x => x.Id == command.StudyId, true, cancellationToken).ConfigureAwait(false);

            // Setting the same status again returns Ok with no save and no jobs queued.
            if (study.StudyStatus == command.Status)
            {
                return Result.Ok();
            }

            // The null-forgiving Value throws if there is no current user id.
            study.ChangeStatus(command.Status, CurrentUser.Id!.Value);

            // The status is read from the study after the change, so it reflects whatever status
            // the entity ended up with.
            var isVerifyOrReVerify = study.StudyStatus == StudyStatus.Verified
                || study.StudyStatus == StudyStatus.ReVerified;

            // The setting is read only for verified or re-verified studies, and it defaults to
            // off.
            var aiValidationOn = isVerifyOrReVerify &&
                await SettingProvider.GetAsync("Ai.ActivateReportValidation", false).ConfigureAwait(false);

            if (aiValidationOn)
            {
                // SuspendReportIfNotValidAsync falls back to the legacy owner-assignment key when
                // its own key is unset or not a boolean.
                if (await SettingProvider.SuspendReportIfNotValidAsync().ConfigureAwait(false))
                {
                    study.HoldForAiValidation();
                }
                else
                {
                    study.MarkAiValidationPending();
                }
            }

            await Repository.UpdateAsync(study, cancellationToken: cancellationToken).ConfigureAwait(false);

            if (study.ReadyForDelivery && isVerifyOrReVerify)
            {
                // The delay comes from settings: at the default of 0 the job is queued with no
                // delay, while a value of 24 delays delivery by a day.
                int hours = await SettingProvider.GetAsync("PatientPortal.DeliverReportsAfterHours", 0).ConfigureAwait(false);
                var sendCommand = new SendDicomToPatientPortalCommand(study.Id, study.PatientMobile, study.PatientEmail);

                var sendToPortalArgs = new SendToPortalJobArgs
                {
                    TenantId = CurrentUser.TenantId,
                    SendToPatientPortalCommand = sendCommand
                };
                await BackgroundJobManager.EnqueueAsync(sendToPortalArgs, BackgroundJobPriority.Normal, TimeSpan.FromHours(hours)).ConfigureAwait(false);
            }

            if (aiValidationOn)
            {
                // The AI job is delayed by one minute and carries the user who made the status
                // change.
                await BackgroundJobManager.EnqueueAsync(new AiValidationJobArgs
                {
                    StudyId = study.Id,
                    ActionMakerUserId = CurrentUser.Id!.Value,
                    TenantId = CurrentUser.TenantId
                }, BackgroundJobPriority.Normal, TimeSpan.FromMinutes(1)).ConfigureAwait(false);
            }

            return Result.Ok();
        }
    }
}
