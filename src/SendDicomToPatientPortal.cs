/*
 * Handles a command that delivers a verified study's report, DICOM images or both to the patient
 * portal by publishing a SendPatientReportsEto on the distributed event bus. Handle loads the
 * study with details and returns Ok without publishing when the study is not Verified or
 * Reverified, is suspended, has notification disallowed, or has SendToPortal false. It then looks
 * up the portal patient for the study's DicomPatientId and either creates one or refreshes its
 * contact details. It decides which parts to send from two paid-only settings, a permission and
 * the study's already-sent flags. When anything is to be sent, it picks the newest verified report
 * file, publishes the event, sets the sent flags and appends a study log.
 */
using System;
using System.Collections.Generic;
using FluentResults;
using Mediator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Settings;
using Volo.Abp.Users;
using System.Threading.Tasks;
using Melteria.Pacs.EventArgs;
using System.Threading;
using Melteria.UserManagement.Patient;
using Volo.Abp.Application.Dtos;
using Melteria.Pacs.Reporting;
using System.Linq;

namespace Melteria.Pacs
 {
    public class SendDicomToPatientPortal : ICommandHandler<SendDicomToPatientPortalCommand, Result>
    {
        private readonly IRepository<Study, Guid> Repository;
        private readonly IRepository<Branch, Guid> BranchRepository;
        private readonly IDistributedEventBus DistributedEventBus;
        private readonly ILogger<SendDicomToPatientPortal> Logger;
        private readonly IPatientAppService PatientAppService;
        private readonly ICurrentUser CurrentUser;
        private readonly ISettingProvider SettingProvider;
        private IAuthorizationService AuthorizationService;
        private IRepository<StudyReport, Guid> StudyReportRepository;
        public SendDicomToPatientPortal(
            IRepository<Study, Guid> repository,
            IDistributedEventBus distributedEventBus,
            ILogger<SendDicomToPatientPortal> logger,
            IRepository<Branch, Guid> branchRepository,
            IPatientAppService patientAppService,
            ICurrentUser currentUser,
            IAuthorizationService authorizationService,
            ISettingProvider settingProvider,
            IRepository<StudyReport, Guid> studyReportRepository)
        {
            Repository = repository;
            DistributedEventBus = distributedEventBus;
            Logger = logger;
            BranchRepository = branchRepository;
            PatientAppService = patientAppService;
            CurrentUser = currentUser;
            this.AuthorizationService = authorizationService;
            SettingProvider = settingProvider;
            StudyReportRepository = studyReportRepository;
        }
        /// <summary>
        /// Every return in this method is Result.Ok, including the skipped cases, so a caller
        /// cannot tell a suppressed delivery from a sent one by the result alone.
        /// </summary>
        public async ValueTask<Result> Handle(SendDicomToPatientPortalCommand command, CancellationToken cancellationToken)
        {
            // GetAsync with a predicate throws when no study matches, so an unknown StudyId ends
            // the handler with an exception rather than a failed Result.
            var study = await Repository.GetAsync(x => x.Id == command.StudyId, includeDetails: true, cancellationToken: cancellationToken);
            if (study.StudyStatus != StudyStatus.Verified && study.StudyStatus != StudyStatus.Reverified)
            {
                Logger.LogInformation("Study status is not verified nor reverified {studyId}", study.Id);
                return Result.Ok();
            }

            if (study.Suspended)
            {
                Logger.LogInformation("Study is suspended; portal delivery (report and DICOM) suppressed {studyId}", study.Id);
                return Result.Ok();
            }

            if (!study.NotificationAllowed)
            {
                Logger.LogInformation("Coverage plan opted out of notification; portal delivery (report and DICOM) suppressed {studyId}", study.Id);
                return Result.Ok();
            }

            // The override is applied before the SendToPortal check and writes to the entity
            // itself, so the study's DICOM flag is set even when the next check stops the handler.
            if (command.OverrideDicomEligibility)
            {
                study.SendDicomToPortal = true;
            }

            if (!study.SendToPortal)
            {
                Logger.LogInformation("Study send to portal is false {studyId}", study.Id);
                return Result.Ok();
            }

            // The number of matches decides what happens next. Exactly one match with
            // UpdateOldData updates that patient, and zero matches creates a new one. Two or more
            // matches leave the portal patients untouched.
            var patientList = await PatientAppService.GetListAsync(new GetPatientListDto()
            {
                PlatformUniqueId = study.DicomPatientId
            }).ConfigureAwait(false);
            if (patientList.TotalCount == 1 && command.UpdateOldData)
            {
                PatientDto patient = patientList.Items.First();
                var patientInfo = new CreateUpdatePatientDto
                {
                    PlatformUniqueId = patient.PlatformUniqueId,
                    Code = patient.Code,
                    Gender = patient.Gender,
                    Notes = patient.Notes,
                    Password = patient.Password,
                    FirstName = patient.FirstName,
                    IsActive = patient.IsActive,
                    IsVip = patient.IsVip,
                    LastName = patient.LastName,
                    VipComment = patient.VipComment,
                    DateOfBirth = patient.DateOfBirth,
                    SecondaryLanguageName = patient.SecondaryLanguageName,
                    PatientContactInfoDto = patient.PatientContactInfoDto
                };
                // This replaces the copied contact list entirely with the command's email and
                // mobile, so no other contact entries the patient had are kept in the update.
                patientInfo.PatientContactInfoDto = new List<PatientContactInfoDto>() { 
                        new PatientContactInfoDto()
                        {
                           ContactInfoId=Melteria.ContactInfo.Email,
                           Value=command.PatientEmail
                        },
                         new PatientContactInfoDto()
                        {
                           ContactInfoId=Melteria.ContactInfo.PhoneNumber,
                           Value=command.PatientMobile
                        }
                    };
                await PatientAppService.UpdateAsync(patient.Id, patientInfo).ConfigureAwait(false);
            }
            // This check is separate from the update branch above. Because the counts differ, a
            // run either updates or creates a patient but never does both.
            if (patientList.TotalCount == 0)
            {
                // A new portal patient is built from the study's DICOM fields, and the rest is
                // filled with empty strings, Guid.Empty or fixed height and weight. Only a sex of
                // "F" maps to female, and anything else becomes male. The birth date comes from
                // the age: a PatientAge of "42" gives today minus 42 years. An age that
                // int.TryParse rejects, such as "042Y", gives today's date.
                var patientInfo = new CreateUpdatePatientDto
                {
                    PlatformUniqueId = study.DicomPatientId,
                    Code = string.IsNullOrWhiteSpace(study.PatientId) ? null : study.PatientId,
                    Gender = study.PatientSex == "F" ? Gender.Female : Gender.Male,
                    Notes = string.Empty,
                    FirstName = study.PatientName,
                    LastName = string.Empty,
                    IsActive = true,
                    IsVip = false,
                    VipComment = string.Empty,
                    DateOfBirth = DateTime.Today.AddYears(int.TryParse(study.PatientAge, out int age) ? age * -1 : 0),
                    SecondaryLanguageName = study.SecondaryLanguagePatientName,
                    TitleId = Guid.Empty,
                    TitleName = string.Empty,
                    PatientContactInfoDto = new List<PatientContactInfoDto>() { 
                        new PatientContactInfoDto()
                        {
                           ContactInfoId=Melteria.ContactInfo.Email,
                           Value=command.PatientEmail
                        },
                         new PatientContactInfoDto()
                        {
                           ContactInfoId=Melteria.ContactInfo.PhoneNumber,
                           Value=command.PatientMobile
                        }
                    },
                    CityName = string.Empty,
                    CountryName = string.Empty,
                    Height = 170.ToString(),
                    Weight = 70.ToString(),
                    IdentityTypeId = Guid.Empty,
                    IdentityTypeName = string.Empty,
                    IdentityTypeValue = string.Empty,
                    MiddleName = string.Empty,
                    NationalityName = string.Empty,
                    NationalityId = Guid.Empty,
                    RegionId = null,
                    RegionName = string.Empty,
                    StateName = string.Empty
                };
                await PatientAppService.CreateAsync(patientInfo).ConfigureAwait(false);
            }

            // This writes the command's mobile and email onto the study and passes every other
            // patient field back unchanged.
            if (command.UpdateOldData)
            {
                study.SetPatientInfo(study.PatientId, study.PatientName, study.SecondaryLanguagePatientName,
                study.PatientSex, command.PatientMobile, study.PatientAge, command.PatientEmail, study.PatientIdentityNumber, study.PatientTitle);

            }
            var dicomToPaidOnly = await SettingProvider.GetAsync<bool>("PatientPortal.SendDicomToPaidOnly", false).ConfigureAwait(false);
            var reportsToPaidOnly = await SettingProvider.GetAsync<bool>("PatientPortal.SendReportToPaidOnly", false).ConfigureAwait(false);
            var hasNonPaidAuth = await AuthorizationService.AuthorizeAsync("Pacs.study.PatientPortal.CanSendToNonPaidPatients").ConfigureAwait(false);
            // For an authenticated user, an unpaid study passes the payment gate only with the
            // CanSendToNonPaidPatients permission. Without an authenticated user, only a Paid
            // status opens it.
            var paymentGateOpen = CurrentUser.IsAuthenticated ? study.PaymentStatus == PaymentStatus.Paid || hasNonPaidAuth.Succeeded : study.PaymentStatus == PaymentStatus.Paid;
            // Example: with SendDicomToPaidOnly true, an unpaid study and no permission, withDicom
            // is false even though SendDicomToPortal is set. With the setting false, payment does
            // not matter. DicomSentToPortal already true blocks the DICOM part unless OverrideSent
            // is set.
            var withDicom = (paymentGateOpen || !dicomToPaidOnly) && study.SendDicomToPortal && (study.DicomSentToPortal == false || command.OverrideSent);
            // The report has its own paid-only setting. It also needs ReadyForDelivery, but it
            // does not depend on SendDicomToPortal.
            var withReport = (paymentGateOpen || !reportsToPaidOnly) && (study.ReportSentToPortal == false || command.OverrideSent) && study.ReadyForDelivery;

            // The branch name goes into both the event and the log. GetAsync throws when the
            // branch is missing, which stops the handler before anything is published.
            var branch = await BranchRepository.GetAsync(study.BranchId).ConfigureAwait(false);
            if (withReport||withDicom)
            {
                // The report row is matched by DICOM patient and study ids, not by the study's Id.
                // GetAsync throws when none matches, even when only the DICOM part is being sent.
                var report = await StudyReportRepository.GetAsync(x =>
                    x.PatientIdentifier == study.DicomPatientId &&
                    x.StudyIdentifier == study.DicomStudyId
                );
                // This makes sure ReportVersions is loaded before the versions are filtered in
                // memory below.
                await StudyReportRepository.EnsureCollectionLoadedAsync(
                    report,
                    x => x.ReportVersions
                );
                // This takes the file name of the newest Verified or Reverified version by
                // DateTime. With no such version, the path is an empty string.
                var reportFilePath = report.ReportVersions
                            .Where(x =>
                                x.ReportStatus == ReportStatusEnum.Verified
                                || x.ReportStatus == ReportStatusEnum.Reverified
                            )
                            .OrderByDescending(x => x.DateTime)
                            .Select(x => x.ReportFileName)
                            .FirstOrDefault() ?? string.Empty;

                // With UpdateOldData, the study already holds the command's contacts, so the
                // study's email and mobile are used. Otherwise a non-blank command value wins. The
                // command's WithDicom and WithReport can only narrow the computed flags: withDicom
                // false with WithDicom true still sends no DICOM. InternalStudyId joins the ids,
                // so "P1" and "S9" give "P1_S9".
                var dto = new SendPatientReportsEto
                {
                    DicomStudyId = study.DicomStudyId,
                    DicomPatientId = study.DicomPatientId,
                    PatientName = study.PatientName,
                    PatientEmail = !(command.UpdateOldData || string.IsNullOrWhiteSpace(command.PatientEmail)) ? command.PatientEmail : study.PatientEmail,
                    PatientSex = study.PatientSex,
                    PatientAge = study.PatientAge,
                    PatientMobile = !(command.UpdateOldData || string.IsNullOrWhiteSpace(command.PatientMobile)) ? command.PatientMobile : study.PatientMobile,
                    PatientId = study.PatientId,
                    SecondaryLanguagePatientName = study.SecondaryLanguagePatientName,
                    WithDicom = command.WithDicom.HasValue ? withDicom && command.WithDicom.Value : withDicom,
                    WithReport = command.WithReport.HasValue ? withReport && command.WithReport.Value : withReport,
                    ReportFilePath = reportFilePath,
                    TenantId = study.TenantId,
                    ReferringPhysician = study.ReferringPhysician,
                    StudyDate = study.StudyDate,
                    StudyDescription = study.StudyDescription,
                    Modality = study.Modality,
                    Branch = branch.Name,
                    StudyId = study.Id,
                    InternalStudyId = study.PatientId + "_" + study.StudyId,
                    PaymentStatus = study.PaymentStatus,
                    CreationUserId = CurrentUser.Id
                };
                await DistributedEventBus.PublishAsync(dto).ConfigureAwait(false);
                // The flags add what this publish carried, so a later send without OverrideSent
                // will not resend it, and what it left out is still sent later.
                study.DicomSentToPortal |= dto.WithDicom;
                study.ReportSentToPortal |= dto.WithReport;
                // When there is no user name, as in a run without a signed-in user, the log
                // records "Automated Task".
                study.AddLog(StudyLog.Create(study.Id, CurrentUser.Id, CurrentUser.UserName ?? "Automated Task",
                    (CurrentUser.Name + " " + CurrentUser.SurName).Trim(),
                    StudyActionType.SentToPortal,
                    "Study sent to portal",
                    DateTime.UtcNow, branch.Name, study.Priority, study.StudyStatus));
            }

            Logger.LogInformation("SendPatientReportsEto published by Service : {service}, Method : {method}", nameof(SendDicomToPatientPortal), nameof(Handle));

            return Result.Ok();
        }
    }
}
