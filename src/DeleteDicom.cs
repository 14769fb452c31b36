/*
 * Deletes a study's DICOM data from the Orthanc server. Then, if a local study has that DICOM
 * study id, it zeroes the study's image count and appends an audit log entry before updating it.
 * Any exception from either step is logged and turned into a localized failure, so callers never
 * receive the exception itself. A failure after the Orthanc delete still reports failure even
 * though the remote data is already gone.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Mediator;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Melteria.Pacs.Localization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace Melteria.Pacs;

public class DeleteDicom : ICommandHandler<DeleteDicomCommand, Result>
{
    private readonly IServiceScopeFactory ServiceScopeFactory;
    private readonly ILogger<DeleteDicom> Logger;
    private readonly IStringLocalizer<PacsResource> Localizer;
    private readonly IRepository<Study, Guid> StudyRepository;
    private readonly IRepository<Branch, Guid> BranchRepository;
    private readonly ICurrentUser CurrentUser;

    public DeleteDicom(
        IServiceScopeFactory serviceScopeFactory,
        ILogger<DeleteDicom> logger,
        IStringLocalizer<PacsResource> localizer,
        IRepository<Study, Guid> studyRepository,
        IRepository<Branch, Guid> branchRepository,
        ICurrentUser currentUser)
    {
        ServiceScopeFactory = serviceScopeFactory;
        Logger = logger;
        Localizer = localizer;
        StudyRepository = studyRepository;
        BranchRepository = branchRepository;
        CurrentUser = currentUser;
    }

    public async ValueTask<Result> Handle(DeleteDicomCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // A fresh scope supplies the Orthanc client on each call and is disposed when the try
            // block exits.
            using var scope = ServiceScopeFactory.CreateScope();
            var orthancClient = scope.ServiceProvider.GetRequiredService<IOrthancClient>();
            
            await orthancClient.DeleteStudyAsync(command.StudyId).ConfigureAwait(false);
            
            // The local row is matched by DICOM study id. When none exists, the remote delete
            // alone counts as success.
            var study=await StudyRepository.FirstOrDefaultAsync(x=>x.DicomStudyId==command.StudyId, cancellationToken).ConfigureAwait(false);
            if (study != null)
            {
                // The study row is kept; only its image count drops to zero.
                study.SetImageCount(0);

                var currentBranch = await BranchRepository.GetAsync(study.BranchId, cancellationToken: cancellationToken).ConfigureAwait(false);
                // Missing name parts become empty and Trim removes the extra space, so a null name
                // with surname "Doe" gives "Doe".
                var currentUserNames = (CurrentUser.Name ?? string.Empty) + " " + (CurrentUser.SurName ?? string.Empty);
                // The log entry records the branch name as contact, the UTC time, and the study's
                // current priority and status.
                var dicomDeletedLog = StudyLog.Create(
                    id: study.Id,
                    userId: CurrentUser.Id,
                    userName: CurrentUser.UserName,
                    fullName: currentUserNames.Trim(),
                    actionType: StudyActionType.DicomDeleted,
                    action: "DICOM study deleted from Orthanc server",
                    actionTime: DateTime.UtcNow,
                    contactName: currentBranch.Name,
                    priority: study.Priority,
                    studyStatus: study.StudyStatus);
                study.AddLog(dicomDeletedLog);
                // UpdateAsync is called with its default save behaviour, after the log has been
                // added to the study.
                await StudyRepository.UpdateAsync(study,cancellationToken:cancellationToken).ConfigureAwait(false);
            }
            Logger.LogInformation("DICOM study deleted successfully. StudyId: {StudyId}", command.StudyId);
            return Result.Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to delete DICOM study. StudyId: {StudyId}", command.StudyId);
            return Result.Fail(Localizer["DicomDeletionFailed"]);
        }
    }
}
