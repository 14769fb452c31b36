/*
 * Handles a create-study command by inserting a new study, or by refreshing the stored one when a
 * study with the same DICOM study id already exists in any tenant. Both paths follow the same
 * steps. They load the branch, apply physician auto-assignment, and stage the write without
 * saving. They then publish a StudyCreatedEvent that fires once the unit of work completes, and
 * return the study mapped to a DTO using the branch and the setting provider. Auto-assignment
 * prefers, in order, an enabled order performer, a branch rule keyed by modality and weekday, and
 * the referring physician's assigned user.
 */
using Melteria.UserManagement.ReferringPhysician;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AbpExt.FileManagement.Files;
using FluentResults;
using Mediator;
using Melteria.Pacs.DistributedEventArgs;
using Melteria.Shared.Domain.Shared;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Guids;
using Volo.Abp.Data;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;

namespace Melteria.Pacs;

public class CreateStudy(
    IRepository<Study, Guid> repository,
    IGuidGenerator guidGenerator,
    IRepository<Branch, Guid> branchRepository,
    IRepository<AutoAssignPerformingPhysician, Guid> autoAssignRepository,
    ILocalEventBus localEventBus,
    IDataFilter dataFilter,
    AbpExt.FileManagement.Files.IFilesAppService sharedFilesAppService,
    IReferringPhysicianAppService referringPhysicianAppService,
    ILogger<CreateStudy> logger,
    IRepository<Files, Guid> filesRepository,
    ISettingProvider settingProvider)
    : ICommandHandler<CreateStudyCommand, Result<StudyDto>>
{
    private readonly IRepository<Study, Guid> Repository = repository;
    private readonly IRepository<Branch, Guid> BranchRepository = branchRepository;
    private readonly IRepository<AutoAssignPerformingPhysician, Guid> AutoAssignRepository = autoAssignRepository;
    private readonly IRepository<Files, Guid> FilesRepository = filesRepository;
    private readonly IGuidGenerator GuidGenerator = guidGenerator;
    private readonly ILocalEventBus LocalEventBus = localEventBus;
    private readonly IDataFilter DataFilter = dataFilter;
    private readonly AbpExt.FileManagement.Files.IFilesAppService SharedFilesAppService = sharedFilesAppService;
    private readonly ILogger<CreateStudy> Logger = logger;
    private readonly IReferringPhysicianAppService ReferringPhysicianAppService = referringPhysicianAppService;
    private readonly ISettingProvider SettingProvider = settingProvider;

    public async ValueTask<Result<StudyDto>> Handle(CreateStudyCommand command, CancellationToken cancellationToken)
    {
        // The using variable is disposed only when the method returns, so the tenant filter stays
        // off for the branch load, the duplicate check and the assignment rule lookup alike.
        using var _ = DataFilter.Disable<IMultiTenant>();
        // GetAsync throws when no branch has this id, and reading Branch.Value requires the
        // command to carry a branch. The branch is needed both for assignment and for the DTO.
        var branch = await BranchRepository.GetAsync(command.Branch.Value, cancellationToken: cancellationToken).ConfigureAwait(false);
        // The DICOM study id is the duplicate key: a match in any tenant sends the command down
        // the update path instead of inserting a second row.
        var entity = await Repository.FirstOrDefaultAsync(x => x.DicomStudyId == command.DicomStudyId, cancellationToken).ConfigureAwait(false);

        // Check if study already exists
        if (entity is not null)
        {
            Logger.LogInformation(
                "Study with DicomStudyId {DicomStudyId} already exists. Updating existing study instead of creating new one.",
                command.DicomStudyId);
            
            // Update existing study with new data
            return await HandleUpdateStudyAsync(command, entity, branch, cancellationToken).ConfigureAwait(false);
        }
        // The id comes from the GUID generator, so the study has its key before it is inserted and
        // before the event is built from it.
        var study = StudyMapper.ToStudy(command, GuidGenerator.Create()).Value;
        // Age is set from the command after mapping, so whatever the command holds, including
        // null, ends up on the new study.
        study.PatientAge = command.PatientAge;
        // Assignment runs before the insert, so the assigned users are saved with the same row.
        await ApplyAutoAssignmentAsync(study, branch.Id, command.ReferringPhysicianId, command.PerformingPhysicianUserId, cancellationToken).ConfigureAwait(false);
        // With autoSave false the insert is only staged. It is written when the surrounding unit
        // of work commits, which is also when the event below is released.
        var savedEntity = await Repository.InsertAsync(study, false, cancellationToken).ConfigureAwait(false);
        //after success insertion:
        await LocalEventBus.PublishAsync(new StudyCreatedEvent(savedEntity.Id, savedEntity.TenantId), onUnitOfWorkComplete: true).ConfigureAwait(false);
        return await savedEntity.ToStudyDto(branch, SettingProvider).ConfigureAwait(false);
    }

    /// <summary>
    /// Handle study update when DicomStudyId already exists
    /// </summary>
    private async ValueTask<Result<StudyDto>> HandleUpdateStudyAsync(
        CreateStudyCommand command, 
        Study entity, 
        Branch branch, 
        CancellationToken cancellationToken)
    {
        // Use StudyMapper to update the entity from the command
        var updatedStudyResult = StudyMapper.ToUpdatedStudy(command, entity);
        
        // A mapping failure is returned with its errors, and nothing is assigned, written or
        // published.
        if (updatedStudyResult.IsFailed)
        {
            return Result.Fail<StudyDto>(updatedStudyResult.Errors);
        }

        // Preserve critical fields that shouldn't be overwritten
        var updatedStudy = updatedStudyResult.Value;
        // Sex, referring physician and insurance always keep their stored values. Age and
        // description keep theirs unless blank: a stored age of "  " with command age "045Y"
        // becomes "045Y", while a stored "030Y" stays "030Y".
        updatedStudy.PatientSex = entity.PatientSex; // Preserve original sex
        updatedStudy.ReferringPhysician = entity.ReferringPhysician; // Preserve original referring physician
        updatedStudy.InsuranceCompanyName = entity.InsuranceCompanyName; // Preserve original insurance
        // Preserve patient age: use existing if not empty, otherwise use from command
        updatedStudy.PatientAge = string.IsNullOrWhiteSpace(entity.PatientAge) 
            ? command.PatientAge 
            : entity.PatientAge;
        // Preserve study description: use existing if not empty, otherwise use from command
        updatedStudy.StudyDescription = string.IsNullOrWhiteSpace(entity.StudyDescription) 
            ? command.StudyDescription 
            : entity.StudyDescription;
        // The stored row is treated as a non-worklist study from here on, regardless of any
        // worklist flag set during mapping.
        updatedStudy.IsWorkListItem = false; // explicitly mark as not from work list

        // AssignToUser is called again with the same precedence as for a new study, using the
        // branch and weekday of the updated study.
        await ApplyAutoAssignmentAsync(updatedStudy, branch.Id, command.ReferringPhysicianId, command.PerformingPhysicianUserId, cancellationToken).ConfigureAwait(false);

        // Update the study in the database
       await Repository.UpdateAsync(updatedStudy, autoSave: false, cancellationToken).ConfigureAwait(false);
        // The update path publishes the same created event as an insert, also deferred until the
        // unit of work completes.
        await LocalEventBus.PublishAsync(new StudyCreatedEvent(updatedStudy.Id, updatedStudy.TenantId), onUnitOfWorkComplete: true).ConfigureAwait(false);

        // Return the updated study
        return await updatedStudy.ToStudyDto(branch, SettingProvider).ConfigureAwait(false);
    }

    private async Task ApplyAutoAssignmentAsync(
        Study study,
        Guid branchId,
        Guid? referringPhysicianId,
        Guid? performingPhysicianUserId,
        CancellationToken cancellationToken)
    {
        // The setting is read only when a performer id was supplied. If the setting is not
        // enabled, the supplied performer is ignored in every branch below.
        var orderPerformerUserId = performingPhysicianUserId.HasValue && await IsOrderPerformerAutoAssignEnabledAsync().ConfigureAwait(false)
            ? performingPhysicianUserId
            : null;
        // Without a modality no branch rule can match. Only the order performer, if any, is
        // assigned, and the referring physician is never consulted.
        if (string.IsNullOrWhiteSpace(study.Modality))
        {
            if (orderPerformerUserId.HasValue)
            {
                study.AssignToUser(orderPerformerUserId, null, null);
            }

            return;
        }

        // Rules are kept per weekday of the study date, so a Saturday study only matches a rule
        // stored for Saturday.
        var studyDayOfWeek = study.StudyDate.DayOfWeek;

        // The study's modality string is compared with the rule's modality group name, and the
        // first row matching branch, modality and weekday is used.
        var assignRule = await AutoAssignRepository.FirstOrDefaultAsync(x => x.BranchId == branchId
        && x.ModalityGroupName == study.Modality 
        && x.DayOfWeek==studyDayOfWeek,cancellationToken).ConfigureAwait(false);

        if (assignRule is not null)
        {
            // When enabled, the performer takes the first slot and the rule fills the other two.
            // For example, performer P with rule A, B, C gives P, B, C, while no performer gives
            // A, B, C.
            study.AssignToUser(
                orderPerformerUserId ?? assignRule.FirstAssignedId,
                assignRule.SecondAssignedId,
                assignRule.ThirdAssignedId);
            return;
        }

        // With no matching rule, an enabled performer wins over the referring physician.
        if (orderPerformerUserId.HasValue)
        {
            study.AssignToUser(orderPerformerUserId, null, null);
            return;
        }

        if (!referringPhysicianId.HasValue)
        {
            return;
        }

        // Reached only when no rule matched and no performer applies.
        var referringPhysician = await ReferringPhysicianAppService.GetAsync(referringPhysicianId.Value).ConfigureAwait(false);

        // A physician without an assigned user leaves the study unassigned.
        if (referringPhysician.AssignedUserId is not null)
        {
            study.AssignToUser(referringPhysician.AssignedUserId, null, null);
        }
    }

    private async Task<bool> IsOrderPerformerAutoAssignEnabledAsync()
    {
        var settingValue = await SettingProvider
            .GetOrNullAsync("Ris.AutoAssignStudyToOrderPerformer")
            .ConfigureAwait(false);
        // The setting is read as text. A missing or non-boolean value counts as disabled, and
        // bool.TryParse accepts "true" in any letter case.
        return bool.TryParse(settingValue, out var isEnabled) && isEnabled;
    }

    // Attach medical files to study
    private async Task AttachMedicalFilesToStudy(
        Study study, 
        List<MedicalAttachedFileDto> medicalFiles, 
        CancellationToken cancellationToken)
    {
        var fileIds = medicalFiles.Select(x => x.FileId).ToArray();
        // Files are fetched by id from the shared file service, and ids it does not return are
        // absent from every later step.
        var sharedFiles = await SharedFilesAppService.GetListByIdsAsync(fileIds).ConfigureAwait(false);

        // Each returned shared file is copied into the local Files table under the same id, staged
        // with autoSave off.
        var files = sharedFiles.Items.Select(file => new Files(file.Id) {
            FilePath = file.FilePath, OriginalName = file.OriginalName, ContentType = file.ContentType, Code = file.Code,Description=file.Description
        });
        await FilesRepository.InsertManyAsync(files, autoSave: false, cancellationToken).ConfigureAwait(false);

        var studyFilesResults = sharedFiles.Items
            .Select(sharedFile => StudyFile.TryCreate(
                filePath: sharedFile.FilePath,
                originalName: sharedFile.OriginalName,
                contentType: sharedFile.ContentType))
            .ToList();

        // A study file whose TryCreate fails is skipped, while its Files row above is still
        // staged.
        var studyFiles = studyFilesResults
            .Where(result => result.IsSuccess)
            .Select(result => result.Value);
        foreach (var studyFile in studyFiles)
        {
            study.AttachFile(studyFile);
        }
    }

}
