/*
 * Checks whether source studies can be merged into a destination study, and reports the problems
 * it finds instead of failing on them. Handle loads all involved studies in one query and rejects
 * the request when an id is missing or repeated. It maps the studies to merge-info DTOs, then runs
 * four independent checks that may each append localized messages to the shared ValidationErrors
 * list. The result fails only for missing studies or an exception; otherwise it succeeds even when
 * errors were collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Mediator;
using Melteria.Pacs.Abstractions;
using Microsoft.Extensions.Localization;
using Melteria.Pacs.Localization;
using Volo.Abp.Domain.Entities.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace Melteria.Pacs
{
    public class ValidateMergeStudies(IRepository<Study, Guid> Repository,
        IEntityCache<Branch, Guid> BranchCache,
        IStringLocalizer<PacsResource> Localizer) : IQueryHandler<ValidateMergeStudiesQuery, Result<MergeStudiesValidationDto>>
    {
        public async ValueTask<Result<MergeStudiesValidationDto>> Handle(ValidateMergeStudiesQuery query, CancellationToken cancellationToken)
        {
            try
            {
                // Get all studies involved in the merge operation
                var allStudyIds = query.SourceStudyIds.Concat([query.DestinationStudyId]).ToList();
                var studies = await Repository.GetListAsync(x => allStudyIds.Contains(x.Id), includeDetails: false, cancellationToken);

                // The query returns each study once, so a repeated id also fails here: sources [A,
                // A] with destination B give three ids but two rows. Rows never outnumber distinct
                // ids, so equal counts mean every id is distinct and found.
                if (studies.Count != allStudyIds.Count)
                {
                    return Result.Fail<MergeStudiesValidationDto>(Localizer["MergeStudies:StudiesNotFound"]);
                }

                // First cannot throw here, because the count check guarantees the destination row
                // is present.
                var destinationStudy = studies.First(s => s.Id == query.DestinationStudyId);
                var sourceStudies = studies.Where(s => query.SourceStudyIds.Contains(s.Id)).ToList();

                // Get branch information
                var destinationBranch = await BranchCache.GetAsync(destinationStudy.BranchId);
                var sourceBranches = new List<Branch>();
                foreach (var sourceStudy in sourceStudies)
                {
                    var branch = await BranchCache.GetAsync(sourceStudy.BranchId);
                    sourceBranches.Add(branch);
                }

                var validation = new MergeStudiesValidationDto
                {
                    DestinationStudy = ToStudyMergeInfoDto(destinationStudy),
                    SourceStudies = [.. sourceStudies.Select(ToStudyMergeInfoDto)]
                };

                // Validate reported studies merge restriction
                ValidateReportedStudies(validation, sourceStudies, destinationStudy);

                // Validate source studies status (cannot merge reported, locked by report, or postponed studies)
                ValidateSourceStudyStatuses(validation, sourceStudies);

                // Validate patient data consistency
                ValidatePatientData(validation, sourceStudies, destinationStudy);

                // Validate image data constraint
                ValidateImageData(validation, sourceStudies, destinationStudy);

                // Callers must inspect ValidationErrors, because an Ok result alone does not mean
                // the merge is allowed.
                return Result.Ok(validation);
            }
            catch (Exception)
            {
                return Result.Fail<MergeStudiesValidationDto>(Localizer["MergeStudies:ErrorValidatingStudies"]);
            }
        }

        /// <summary>
        /// HasImages is derived from ImagesCount &gt; 0, and PatientCode is filled from the study's
        /// PatientId.
        /// </summary>
        private static StudyMergeInfoDto ToStudyMergeInfoDto(Study study)
        {
            return new StudyMergeInfoDto
            {
                StudyId = study.Id,
                PatientName = study.PatientName,
                PatientCode = study.PatientId,
                PatientSex = study.PatientSex,
                StudyDescription = study.StudyDescription,
                Modality = study.Modality,
                ReferringPhysician = study.ReferringPhysician,
                PatientAge = study.PatientAge,
                ImagesCount = study.ImagesCount,
                StudyStatus = study.StudyStatus,
                HasImages = study.ImagesCount > 0,
                IsWorkListItem = study.IsWorkListItem
            };
        }

        private void ValidateReportedStudies(MergeStudiesValidationDto validation, List<Study> sourceStudies, Study destinationStudy)
        {
            var allStudies = new List<Study>(sourceStudies) { destinationStudy };
            // This relies on enum order, so every status at or above Reported counts. One reported
            // study among all is allowed but two are not, such as a reported destination plus a
            // reported source.
            var reportedStudies = allStudies.Where(s => s.StudyStatus >= StudyStatus.Reported).ToList();

            if (reportedStudies.Count > 1)
            {
                validation.ValidationErrors.Add(Localizer["MergeStudies:CannotMergeMultipleReportedStudies"]);
            }
        }

        private void ValidateSourceStudyStatuses(MergeStudiesValidationDto validation, List<Study> sourceStudies)
        {
            // Unlike the check above, a single source in any of these statuses is enough to add
            // the error, and the destination's status is not checked here.
            var restrictedStatuses = new[] { StudyStatus.Reported, StudyStatus.LockedByReport, StudyStatus.Postbonded };
            var restrictedSourceStudies = sourceStudies.Where(s => restrictedStatuses.Contains(s.StudyStatus)).ToList();

            if (restrictedSourceStudies.Any())
            {
                validation.ValidationErrors.Add(Localizer["MergeStudies:SourceEntityRestrictedStatus"]);
            }
        }

        private void ValidatePatientData(MergeStudiesValidationDto validation, List<Study> sourceStudies, Study destinationStudy)
        {
            var allStudies = new List<Study>(sourceStudies) { destinationStudy };

            // Check patient name consistency
            var uniqueNames = allStudies.Select(s => s.PatientName.Trim().ToLowerInvariant()).Distinct().ToList();
            if (uniqueNames.Count > 1)
            {
                // All three patient checks add the same message key, so one merge can collect it
                // up to three times.
                validation.ValidationErrors.Add(Localizer["MergeStudies:PatientDataMismatch"]);
            }

            // Check patient ID consistency
            var uniqueIds = allStudies.Select(s => s.PatientId.Trim().ToLowerInvariant()).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            if (uniqueIds.Count > 1)
            {
                validation.ValidationErrors.Add(Localizer["MergeStudies:PatientDataMismatch"]);
            }

            // Check patient sex consistency
            var uniqueSexes = allStudies.Select(s => s.PatientSex.Trim().ToLowerInvariant()).Where(sex => !string.IsNullOrEmpty(sex)).Distinct().ToList();
            if (uniqueSexes.Count > 1)
            {
                validation.ValidationErrors.Add(Localizer["MergeStudies:PatientDataMismatch"]);
            }
        }

        private void ValidateImageData(MergeStudiesValidationDto validation, List<Study> sourceStudies, Study destinationStudy)
        {
            var allStudies = new List<Study>(sourceStudies) { destinationStudy };
            // At most one study may carry images: a destination with 0 images and one source with
            // 12 passes, while two studies with images fail.
            var studiesWithImages = allStudies.Where(s => s.ImagesCount > 0).ToList();

            if (studiesWithImages.Count > 1)
            {
                validation.ValidationErrors.Add(Localizer["MergeStudies:CannotMergeMultipleStudiesWithImages"]);
            }
        }
    }
}
