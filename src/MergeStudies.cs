/*
 * Merges one or more source studies into a destination study, first in the database and then in
 * Orthanc. Handle validates the request, loads every study involved with details, and runs
 * PerformMergeOperation. That step fills blank destination metadata, copies files, diagnoses and
 * the image count, writes a log on both sides and deletes each source. Only after it succeeds does
 * PerformOrthancMerge send Orthanc a merge request for the sources the server knows. Each step
 * reports through a FluentResults Result, and the first failed step ends the sequence with that
 * result.
 */
using FluentResults;
using Mediator;
using Melteria.Pacs.Localization;
using Melteria.Shared.Domain.Shared.Constants;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Refit;
using System.Net;
using Volo.Abp.Domain.Entities.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace Melteria.Pacs;
public class MergeStudies(
    IRepository<Study, Guid> Repository,
    IEntityCache<Branch, Guid> BranchCache,
    ICurrentUser CurrentUser,
    ILogger<MergeStudies> Logger,
    IOrthancClient OrthancClient,
    IStringLocalizer<PacsResource> Localizer,
    Volo.Abp.Uow.IUnitOfWorkManager UnitOfWorkManager)
    : ICommandHandler<MergeStudiesCommand, Result>
{
    /// <summary>
    /// Returns the validation failure unchanged, otherwise the first failing step's result, or Ok.
    /// Validation uses light queries, and the detailed load happens only once the request has
    /// passed.
    /// </summary>
    public async ValueTask<Result> Handle(MergeStudiesCommand command, CancellationToken cancellationToken)
    {
        List<Guid> allStudyIds = [];
        // Captured before any work so the handler knows whether a caller already owns a unit of
        // work; this decides which of the two branches below runs.
        Volo.Abp.Uow.IUnitOfWork? unitOfWork = UnitOfWorkManager.Current;

        // Validate studies exist and are eligible for merge
        var validationResult = await ValidateStudiesForMerge(command, cancellationToken).ConfigureAwait(false);
        Result? operationResult = null;
        if (validationResult.IsFailed)
        {
            return validationResult;
        }

        // The destination id comes first and the source ids follow, so a single query loads every
        // study the merge touches.
        allStudyIds.Add(command.DestinationStudyId);
        allStudyIds.AddRange(command.SourceStudyIds);
        // includeDetails asks the repository to load the studies' related collections, which the
        // merge reads from the sources and appends to on the destination.
        var studies = await Repository.GetListAsync(
            s => allStudyIds.Contains(s.Id),
            includeDetails: true,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // Validation has just confirmed the destination exists, so First finds it. The source list
        // cannot contain the destination, because validation fails when a source id equals the
        // destination id.
        var destinationStudy = studies.First(s => s.Id == command.DestinationStudyId);
        var sourceStudies = studies.Where(s => command.SourceStudyIds.Contains(s.Id)).ToList();

        // With an ambient unit of work this handler neither begins nor completes one, and the
        // database changes and the Orthanc call below run inside the caller's unit.
        if (unitOfWork is not null)
        {
            operationResult = await PerformMergeOperation(destinationStudy, sourceStudies, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Without an ambient unit of work a new one is opened, and it completes only after the
            // Orthanc merge succeeds.
            using var uow = UnitOfWorkManager.Begin();
            operationResult = await PerformMergeOperation(destinationStudy, sourceStudies, cancellationToken).ConfigureAwait(false);

            if (operationResult.IsFailed)
            {
                Logger.LogError("Failed to perform merge operations: {Errors}", string.Join("; ", operationResult.Errors.Select(e => e.Message)));
                return operationResult;
            }

            // A failed Orthanc merge returns before the unit of work completes, so the database
            // changes do not commit.
            var orthancResult = await PerformOrthancMerge(destinationStudy, sourceStudies).ConfigureAwait(false);
            if (orthancResult.IsFailed)
            {
                Logger.LogError("Orthanc merge operation failed: {Errors}", string.Join("; ", orthancResult.Errors.Select(e => e.Message)));
                return orthancResult;
            }

            // Reaching this line requires both the database step and the Orthanc step to have
            // succeeded, and completing it saves the deleted sources and the updated destination.
            await uow.CompleteAsync().ConfigureAwait(false);
            // This is the Ok result from PerformMergeOperation, which matches the Result.Ok
            // returned at the end of the other branch.
            return operationResult;
        }

        if (operationResult.IsFailed)
        {
            Logger.LogError("Failed to perform merge operations: {Errors}", string.Join("; ", operationResult.Errors.Select(e => e.Message)));
            return operationResult;
        }

        // Orthanc is called only after the database changes are staged, so a failed validation or
        // a failed file or diagnosis copy never reaches Orthanc.
        var orthancMergeResult = await PerformOrthancMerge(destinationStudy, sourceStudies).ConfigureAwait(false);
        if (orthancMergeResult.IsFailed)
        {
            Logger.LogError("Orthanc merge operation failed: {Errors}", string.Join("; ", orthancMergeResult.Errors.Select(e => e.Message)));
            return orthancMergeResult;
        }

        return Result.Ok();
    }

    /// <summary>
    /// Checks that the destination exists, that every source id resolves to a distinct stored study
    /// other than the destination, and that all sources share the destination's tenant. Each
    /// failure carries a localized message, and no details are loaded because only ids and tenant
    /// ids are read.
    /// </summary>
    private async ValueTask<Result> ValidateStudiesForMerge(
        MergeStudiesCommand command,
        CancellationToken cancellationToken)
    {
        var destinationStudy = await Repository.FirstOrDefaultAsync(
            s => s.Id == command.DestinationStudyId,
            cancellationToken).ConfigureAwait(false);
        if (destinationStudy == null)
        {
            return Result.Fail(Localizer["MergeStudies:DestinationStudyNotFound"]);
        }

        var sourceStudies = await Repository.GetListAsync(
            s => command.SourceStudyIds.Contains(s.Id) && s.Id != command.DestinationStudyId,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // Duplicate source ids, or the destination among the sources, make the requested count
        // larger than the rows found, so they fail as "not found"; so does an empty list.
        if (sourceStudies.Count == 0 || sourceStudies.Count != command.SourceStudyIds.Count())
        {
            return Result.Fail(Localizer["MergeStudies:SomeSourceStudiesNotFound"]);
        }

        // A single source in a different tenant fails the whole request, so no partial merge of
        // the other sources takes place.
        if (sourceStudies.Any(a => a.TenantId != destinationStudy.TenantId))
        {
            return Result.Fail(Localizer["MergeStudies:CannotMergeAcrossDifferentTenants"]);
        }

        return Result.Ok();
    }

    /// <summary>
    /// Picks the study whose metadata fills the destination: the first worklist item, otherwise the
    /// first source in repository order. For example, sources A, B (worklist) and C pick B. It then
    /// walks the sources, changing the loaded entities in memory and queueing deletions, and
    /// returns at the first failed file or diagnosis copy without reaching UpdateAsync.
    /// </summary>
    private async Task<Result> PerformMergeOperation(
        Study destinationStudy,
        List<Study> sourceStudies,
        CancellationToken cancellationToken)
    {
        // With no signed-in user, the merge logs record Guid.Empty as the user id.
        var currentUserId = CurrentUser.Id ?? Guid.Empty;

        // Prepare source studies metadata for destination
        var preferredStudy = sourceStudies.FirstOrDefault(s => s.IsWorkListItem)
                          ?? sourceStudies.FirstOrDefault();

        // Update destination study with selected values from source studies
        await UpdateDestinationStudyFields(destinationStudy, preferredStudy ?? sourceStudies.First(), cancellationToken).ConfigureAwait(false);

        // Each source is handled completely before the next one, so list order decides which
        // source supplies the image count. Image count, files, diagnoses, both logs and the
        // deletion all happen within one pass.
        foreach (var sourceStudy in sourceStudies)
        {

            // Example: a destination with 0 images and sources with 0, 12 and 30 in list order
            // ends with 12. Once the count is non-zero, later sources no longer change it.
            if (destinationStudy.ImagesCount == 0 && sourceStudy.ImagesCount > 0)
            {
                destinationStudy.SetImageCount(sourceStudy.ImagesCount);
            }
            // Merge study files (only add files that don't already exist)
            var filesResult = MergeStudyFiles(destinationStudy, sourceStudy);
            if (filesResult.IsFailed)
            {
                return filesResult;
            }

            // Copy diagnoses only when the destination has none
            if (!destinationStudy.Diagnoses.Any() && sourceStudy.Diagnoses.Any())
            {
                // The guard above is checked again for every source against the destination's
                // current diagnoses, not the ones it had before the loop.
                var diagnosesResult = MergeStudyDiagnoses(destinationStudy, sourceStudy);
                if (diagnosesResult.IsFailed)
                {
                    return diagnosesResult;
                }
            }

            // Both sides get a log entry. The source records the destination code it was merged
            // into, and the destination records the source code it came from.
            await AddMergeLog(sourceStudy, destinationStudy.Code, currentUserId, true, cancellationToken).ConfigureAwait(false);
            await AddMergeLog(destinationStudy, sourceStudy.Code, currentUserId, false, cancellationToken).ConfigureAwait(false);

            // The source is deleted only after its files and diagnoses have been copied into new
            // entities and its log has been added.
            await Repository.DeleteAsync(sourceStudy, cancellationToken: cancellationToken).ConfigureAwait(false);

        }
        // A single update after the loop carries every change made to the destination across all
        // sources.
        await Repository.UpdateAsync(destinationStudy, cancellationToken: cancellationToken).ConfigureAwait(false);

        return Result.Ok();
    }

    /// <summary>
    /// Returns Ok without contacting Orthanc when the destination has no DicomStudyId, fails when
    /// Orthanc does not know the destination, and merges only the sources Orthanc has. Any
    /// exception is logged and becomes a localized failure, including a non-404 API error raised by
    /// an existence check.
    /// </summary>
    private async Task<Result> PerformOrthancMerge(
        Study destinationStudy,
        List<Study> sourceStudies)
    {
        try
        {
            if (!string.IsNullOrEmpty(destinationStudy.DicomStudyId))
            {
                // Verify destination study exists in Orthanc
                if (!await StudyExistsInOrthanc(destinationStudy.DicomStudyId).ConfigureAwait(false))
                {
                    Logger.LogError("Destination study {DestinationId} not found in Orthanc.", destinationStudy.DicomStudyId);
                    return Result.Fail(Localizer["MergeStudies:DestinationStudyDicomNotFound"]);
                }

                // Filter source studies that have valid IDs
                var sourceOrthancIds = sourceStudies
                    .Where(s => !string.IsNullOrWhiteSpace(s.DicomStudyId))
                    .Select(s => s.DicomStudyId!.Trim())
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToList();

                // Check each source study exists in Orthanc
                var existingSourceIds = new List<string>();
                // Sources are checked one at a time. A missing source is dropped with a warning
                // and does not fail the merge.
                foreach (var orthancId in sourceOrthancIds)
                {
                    if (await StudyExistsInOrthanc(orthancId).ConfigureAwait(false))
                    {
                        existingSourceIds.Add(orthancId);
                    }
                    else
                    {
                        Logger.LogWarning("Source study {SourceId} not found in Orthanc. Skipping.", orthancId);
                    }
                }

                // When Orthanc knows none of the sources, the call is skipped and the result is
                // still Ok, so the database merge stands.
                if (existingSourceIds.Any())
                {
                    Logger.LogInformation("Source Orthanc IDs: {SourceIds}, Destination: {DestinationId}",
                        string.Join(", ", existingSourceIds), destinationStudy.DicomStudyId);

                    // Resources holds the trimmed source ids that Orthanc confirmed, and
                    // KeepSource is set to false.
                    OrthancMergeRequest mergeRequest = new()
                    {
                        Resources = existingSourceIds,
                        KeepSource = false
                    };

                    // The request is serialized only for the log line; the client call below
                    // receives the object itself.
                    var requestJson = Newtonsoft.Json.JsonConvert.SerializeObject(mergeRequest);
                    Logger.LogInformation("Orthanc merge request JSON: {RequestJson}", requestJson);

                    await OrthancClient.MergeStudiesAsync(destinationStudy.DicomStudyId, mergeRequest).ConfigureAwait(false);
                    Logger.LogInformation("Orthanc merge operation completed successfully.");
                }
                else
                {
                    Logger.LogWarning("No source studies found in Orthanc. Skipping Orthanc merge.");
                }
            }
            else
            {
                Logger.LogWarning("Destination study does not have Orthanc ID. Skipping Orthanc merge.");
            }

            return Result.Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Orthanc merge operation failed.{ex.Message}");
            return Result.Fail(Localizer["MergeStudies:MergeStudyDicomFailed"]);
        }
    }

    /// <summary>
    /// A successful GET counts as existence, and only an ApiException with status 404 counts as
    /// absence. Any other error propagates to the catch in PerformOrthancMerge, which fails the
    /// Orthanc step.
    /// </summary>
    private async Task<bool> StudyExistsInOrthanc(string orthancId)
    {
        try
        {
            await OrthancClient.GetStudyAsync(orthancId).ConfigureAwait(false);
            return true;
        }
        catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
    }
    /// <summary>
    /// Applies the fields chosen by UpdateStudyMetaFields and writes nothing when none changed.
    /// Code, institution, comment and accession number are passed back unchanged, so SetStudyMeta
    /// alters only referring physician, description and insurance company.
    /// </summary>
    private async Task UpdateDestinationStudyFields(
        Study destinationStudy,
        Study sourceStudy,
        CancellationToken cancellationToken)
    {
        var updateResult = UpdateStudyMetaFields(destinationStudy, sourceStudy);
        if (updateResult.updated)
        {
            destinationStudy.SetStudyMeta(
                destinationStudy.Code, // Keep existing code
                destinationStudy.Institution,
                destinationStudy.Comment,
                destinationStudy.AccessionNumber,
                updateResult.referringPhysician,
                updateResult.studyDescription,
                updateResult.insuranceCompanyName
            );

            // Age is written through SetPatientInfo rather than SetStudyMeta, and only when the
            // destination's age is blank.
            UpdatePatientAgeIfNeeded(destinationStudy, updateResult.age);

        }
    }

    /// <summary>
    /// Fills each field that is blank on the destination from the source when the source has a
    /// value, so a non-blank destination value always wins. Example: the destination description is
    /// blank and the source's is "Chest CT", while both physician fields are blank. The description
    /// is taken, the physician stays as it was, and updated is true.
    /// </summary>
    private static (bool updated, string referringPhysician, string insuranceCompanyName, string studyDescription, string age) UpdateStudyMetaFields(
        Study destinationStudy,
        Study sourceStudy)
    {
        var updated = false;
        var referringPhysician = destinationStudy.ReferringPhysician;
        if (string.IsNullOrWhiteSpace(referringPhysician) && !string.IsNullOrWhiteSpace(sourceStudy.ReferringPhysician))
        {
            referringPhysician = sourceStudy.ReferringPhysician;
            updated = true;
        }

        var insuranceCompanyName = destinationStudy.InsuranceCompanyName;
        if (string.IsNullOrWhiteSpace(insuranceCompanyName) && !string.IsNullOrWhiteSpace(sourceStudy.InsuranceCompanyName))
        {
            insuranceCompanyName = sourceStudy.InsuranceCompanyName;
            updated = true;
        }

        var studyDescription = destinationStudy.StudyDescription;
        if (string.IsNullOrWhiteSpace(studyDescription) && !string.IsNullOrWhiteSpace(sourceStudy.StudyDescription))
        {
            studyDescription = sourceStudy.StudyDescription;
            updated = true;
        }

        var age = destinationStudy.PatientAge;
        if (string.IsNullOrWhiteSpace(age) && !string.IsNullOrWhiteSpace(sourceStudy.PatientAge))
        {
            age = sourceStudy.PatientAge;
            updated = true;
        }

        return (updated, referringPhysician!, insuranceCompanyName!, studyDescription!, age!);
    }

    /// <summary>
    /// The age passed in is either the destination's own non-blank value or the source's age when
    /// the destination's was blank. SetPatientInfo therefore runs only in the second case, with
    /// every other patient field passed back unchanged.
    /// </summary>
    private static void UpdatePatientAgeIfNeeded(
        Study destinationStudy,
        string? age)
    {
        if (!string.IsNullOrWhiteSpace(age))
        {
            if (string.IsNullOrWhiteSpace(destinationStudy.PatientAge))
            {
                // Use the SetPatientInfo method to update patient information properly
                destinationStudy.SetPatientInfo(
                    destinationStudy.PatientId,
                    destinationStudy.PatientName,
                    destinationStudy.SecondaryLanguagePatientName,
                    destinationStudy.PatientSex,
                    destinationStudy.PatientMobile,
                    age,
                    destinationStudy.PatientEmail,
                    destinationStudy.PatientIdentityNumber,
                    destinationStudy.PatientTitle
                );
            }
        }
    }

    /// <summary>
    /// Files are matched by OriginalName with ordinal, case-sensitive equality, and a source file
    /// whose name is already on the destination is skipped. Each copy is a new StudyFile built from
    /// the same path, name and content type. A failed TryCreate returns its errors at once, and
    /// files added before it stay on the in-memory destination.
    /// </summary>
    private static Result MergeStudyFiles(Study destinationStudy, Study sourceStudy)
    {
        foreach (var sourceFile in sourceStudy.StudyFiles)
        {
            if (!destinationStudy.StudyFiles.Any(f => f.OriginalName == sourceFile.OriginalName))
            {
                var newFileResult = StudyFile.TryCreate(
                    sourceFile.FilePath,
                    sourceFile.OriginalName,
                    sourceFile.ContentType
                );
                if (newFileResult.IsFailed)
                {
                    return Result.Fail(newFileResult.Errors);
                }

                destinationStudy.AddStudyFile(newFileResult.Value);
            }
        }
        return Result.Ok();
    }

    /// <summary>
    /// All diagnoses are built first and added in one call only when every TryCreate succeeds, so a
    /// failure leaves the destination's diagnoses untouched. A null Details is passed as an empty
    /// string.
    /// </summary>
    private static Result MergeStudyDiagnoses(Study destinationStudy, Study sourceStudy)
    {
        var diagnosesToAdd = new List<StudyDiagnosis>();

        foreach (var sourceDiagnosis in sourceStudy.Diagnoses)
        {
            var newDiagnosisResult = StudyDiagnosis.TryCreate(
                sourceDiagnosis.DiagnosisId,
                sourceDiagnosis.Title,
                sourceDiagnosis.Details ?? string.Empty
            );
            if (newDiagnosisResult.IsFailed)
            {
                return Result.Fail(newDiagnosisResult.Errors);
            }
            diagnosesToAdd.Add(newDiagnosisResult.Value);
        }

        destinationStudy.AddStudyDiagnoses(diagnosesToAdd);
        return Result.Ok();
    }

    /// <summary>
    /// Adds a StudyMerging log to the given study, with localized text naming the other study's
    /// code. The contact name is the branch name from the entity cache, or empty when the cache
    /// returns nothing. Trim removes the space left over when the name or the surname is empty.
    /// </summary>
    private async Task AddMergeLog(Study study, string relatedStudyCode, Guid userId, bool isSourceStudy, CancellationToken cancellationToken)
    {
        var actionDescription = isSourceStudy
            ? Localizer["MergeStudies:StudyMergedInto", relatedStudyCode]
            : Localizer["MergeStudies:StudyMergedFrom", relatedStudyCode];


        var log = StudyLog.Create(
            id: study.Id,
            userId: userId,
            userName: CurrentUser.UserName ?? string.Empty,
            fullName: (CurrentUser.Name + " " + CurrentUser.SurName).Trim(),
            actionType: StudyActionType.StudyMerging,
            action: actionDescription,
            actionTime: DateTime.UtcNow,
            contactName: (await BranchCache.GetAsync(study.BranchId).ConfigureAwait(false))?.Name ?? string.Empty,
            priority: study.Priority,
            studyStatus: study.StudyStatus
        );
        study.AddLog(log);

    }
}
