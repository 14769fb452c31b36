using System.Globalization;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Melteria.Pacs.Entities;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs.EventHandlers;

public partial class OrthancEventHandler
{
    /// <summary>
    /// Once the DICOM engine holds all of a study: its images are counted from the engine, its last receipt is stamped,
    /// a study of several body regions is flagged, a chest X-ray is queued for the AI, and the users waiting for such a
    /// study hear of it.
    /// </summary>
    private async Task HandleStableStudyAsync(string studyId)
    {
        var studyResult = await Mediator.Send(new GetStudyByDicomIdQuery { StudyId = studyId }).ConfigureAwait(false);
        if (studyResult.IsFailed)
        {
            Logger.LogCritical($"Unable to handle stable study {studyId} because study cannot be retrieved.");
            return;
        }

        var study = studyResult.Value;
        await Mediator.Send(new ChangeImagesCount { StudyId = study.Id, SeekTruth = true }).ConfigureAwait(false);
        await Mediator.Send(new SetLastReceived { StudyId = study.Id }).ConfigureAwait(false);

        var childSeries = await OrthancClient.GetChildSeriesAsync(studyId).ConfigureAwait(false);
        var regions = BodyRegionResolver.CanonicalRegions(childSeries
            .Select(s => (s.MainDicomTags?.BodyPartExamined, s.MainDicomTags?.SeriesDescription, (long)(s.Instances?.Count ?? 0))), 3);
        if (regions.Count >= 2)
        {
            await Mediator.Send(new FlagStudyMultiRegion(study.Id, regions)).ConfigureAwait(false);
        }

        if (await IsChestXrayEligibleAsync(studyId, study.Modality).ConfigureAwait(false))
        {
            await Mediator.Send(new MarkStudyAiPending(study.Id)).ConfigureAwait(false);
        }

        await LazyServiceProvider.LazyGetRequiredService<IStudySubscriptionNotifier>().NotifyArrivalAsync(study.Id).ConfigureAwait(false);
    }

    /// <summary>
    /// The study as the DICOM engine holds it: its tags, the patient's, the modality's AE title (the branch that sends
    /// with that title gets it, else the Main branch) and the patient's age (the age tag, else from the birth date).
    /// </summary>
    private async Task<CreateStudyCommand> ToCreateStudyCommandAsync(GetStudyResponse study, GetSeriesResponse series, string[] studyUids)
    {
        var tags = study.MainDicomTags;
        var patient = study.PatientMainDicomTags;
        var studyDate = DateTime.TryParseExact($"{tags.StudyDate}{(tags.StudyTime ?? "000000").Split('.')[0].PadRight(6, '0')}", "yyyyMMddHHmmss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : DateTime.Now;

        var firstInstance = (await OrthancClient.GetChildInstancesAsync(study.ID!).ConfigureAwait(false)).FirstOrDefault();
        string? remoteAet = null;
        string? age = null;
        if (firstInstance != null)
        {
            var aet = await OrthancClient.GetInstanceRemoteAetAsync(firstInstance.ID).ConfigureAwait(false);
            remoteAet = aet.IsSuccessStatusCode ? aet.Content : null;
            var instanceTags = await OrthancClient.GetInstanceTagsAsync(firstInstance.ID).ConfigureAwait(false);
            age = instanceTags.TryGetValue("PatientAge", out var ageTag) && ageTag.ValueKind == JsonValueKind.String ? ageTag.GetString() : null;
        }

        var patientAge = DicomAgeHelper.NormalizeAge(age);
        return new CreateStudyCommand
        {
            DicomStudyId = study.ID!,
            DicomPatientId = study.ParentPatient ?? patient.PatientID ?? study.ID!,
            StudyDate = studyDate,
            StudyId = tags.StudyID ?? string.Empty,
            StudyUid = studyUids.FirstOrDefault() ?? tags.StudyInstanceUID,
            AccessionNumber = tags.AccessionNumber,
            Institution = tags.InstitutionName,
            ReferringPhysician = tags.ReferringPhysicianName,
            StudyDescription = tags.StudyDescription,
            Modality = series.MainDicomTags.Modality,
            MachineAeTitle = remoteAet,
            PatientId = patient.PatientID,
            PatientName = patient.PatientName,
            PatientSex = patient.PatientSex,
            PatientAge = patientAge.Length > 0 ? patientAge : DicomAgeHelper.AgeFromBirthDate(patient.PatientBirthDate, studyDate),
            Branch = await ResolveBranchIdAsync(remoteAet).ConfigureAwait(false)
        };
    }

    private async Task<Guid?> ResolveBranchIdAsync(string? aeTitle)
    {
        var branches = await LazyServiceProvider.LazyGetRequiredService<IRepository<Branch, Guid>>().GetListAsync().ConfigureAwait(false);
        return (branches.FirstOrDefault(b => !string.IsNullOrWhiteSpace(aeTitle) && string.Equals(b.SendingAeTitle, aeTitle, StringComparison.OrdinalIgnoreCase))
                ?? branches.FirstOrDefault(b => b.Name == PacsDataSeedContributor.MainBranchName)
                ?? branches.OrderBy(b => b.CreationTime).FirstOrDefault())?.Id;
    }
}
