/*
 * Serves an external chest-X-ray worker that carries no tenant of its own: it lists studies whose
 * AI findings are pending, lets the worker claim one, returns the DICOM bytes of that study's
 * largest image, and records the posted result. Every lookup by study id goes through
 * FindCrossTenantAsync with the tenant filter off. The rest of the work then runs inside
 * CurrentTenant.Change for the study's own tenant. A successful result on a study already in
 * Verify or Reverify may queue a delayed report-validation job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Melteria.Pacs.JobArgs;
using Microsoft.Extensions.Options;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;

namespace Melteria.Pacs.Ai
{
    /// <summary>
    /// The data plane for the out-of-process chest-X-ray AI worker: it finds the studies waiting
    /// for a read and lets the worker claim, fetch and answer. Anonymous (see the contract). The
    /// worker posts back the raw classifier answer; <see cref="Study.SetAiFindings"/> turns it into
    /// the Summary a radiologist sees.
    /// </summary>
    public partial class ChestXrayAiAppService : PacsAppService, IChestXrayAiAppService
    {
        private readonly IRepository<Study, Guid> _studies;
        private readonly IDataFilter _dataFilter;
        /// <summary>
        /// Read through CurrentValue on each claim, so a reloaded StaleClaimMinutes applies from
        /// the next claim on.
        /// </summary>
        private readonly IOptionsMonitor<ChestXrayAiOptions> _options;
        private readonly IBackgroundJobManager _backgroundJobManager;

        public ChestXrayAiAppService(
            IRepository<Study, Guid> studies,
            IDataFilter dataFilter,
            IOptionsMonitor<ChestXrayAiOptions> options,
            IBackgroundJobManager backgroundJobManager)
        {
            _studies = studies;
            _dataFilter = dataFilter;
            _options = options;
            _backgroundJobManager = backgroundJobManager;
        }

        public async Task<List<PendingAiStudyDto>> GetPendingStudiesAsync()
        {
            // The filter is off only inside this block, so the list spans every tenant, and each
            // DTO carries TenantId so the worker can tell the rows apart.
            using (_dataFilter.Disable<IMultiTenant>())
            {
                var pending = await _studies.GetListAsync(
                    s => s.AiFindingsStatus == AiFindingsStatusEnum.Pending);
                return pending.Select(s => new PendingAiStudyDto
                {
                    StudyUid = s.Id,
                    TenantId = s.TenantId,
                    QueuedAt = new DateTimeOffset(
                        DateTime.SpecifyKind(s.AiFindingsPendingAt ?? s.CreationTime, DateTimeKind.Utc),
                        TimeSpan.Zero).ToUnixTimeSeconds()
                }).ToList();
            }
        }

        public async Task<ClaimAiStudyResultDto> ClaimAsync(ClaimAiStudyDto input)
        {
            var study = await FindCrossTenantAsync(input.StudyUid);
            if (study == null)
            {
                return new ClaimAiStudyResultDto { Claimed = false };
            }

            // Switching to the study's tenant makes the claim and its update run in the tenant
            // that owns the row.
            using (CurrentTenant.Change(study.TenantId))
            {
                // With StaleClaimMinutes set to 10, the span passed here is ten minutes. The
                // update is written only when the claim succeeds, so a refused claim leaves the
                // row untouched.
                var claimed = study.TryClaimAiFindings(
                    Clock.Now,
                    TimeSpan.FromMinutes(_options.CurrentValue.StaleClaimMinutes));
                if (claimed)
                {
                    await _studies.UpdateAsync(study);
                }
                // An unknown study also answers Claimed = false, so the worker sees it the same
                // way as a refused claim.
                return new ClaimAiStudyResultDto { Claimed = claimed };
            }
        }

        public async Task<byte[]> GetStudyImageAsync(Guid studyUid)
        {
            var study = await FindCrossTenantAsync(studyUid);
            if (study == null)
            {
                // Null is the single "nothing to send" answer here: unknown study, no instances,
                // or no usable instance id all end this way.
                return null;
            }

            // Resolve the study's Orthanc context, then choose ONE instance — the main image (the one
            // with the largest Rows×Columns). A study can carry several instances (e.g. the full-size
            // DX plus a small localizer/scout); reading an arbitrary one first could be the tiny
            // localizer, which the decoder then rejects as "too small to assess". Scoring on the image
            // (not series names) also survives series retyping. Studies without a stamped Orthanc
            // context (e.g. seeded test data) fall back to the default/legacy client routed by tenant.
            using (CurrentTenant.Change(study.TenantId))
            {
                string clusterKey = null;
                string edgeKey = null;
                string studyId = study.StudyReadOnlyMetaData?.StudyId;
                // The stamped path needs both a cluster key and a StudyId. If either is blank, the
                // code drops to the default client below.
                if (!string.IsNullOrWhiteSpace(study.StudyReadOnlyMetaData?.OrthancClusterKey) &&
                    !string.IsNullOrWhiteSpace(studyId))
                {
                    clusterKey = study.StudyReadOnlyMetaData.OrthancClusterKey;
                    edgeKey = study.StudyReadOnlyMetaData.OrthancEdgeKey;
                    var targetOrthancResolver = GetOrthancResolver();
                    var instances = await targetOrthancResolver.GetChildInstancesAsync(clusterKey, edgeKey, studyId);
                    if (instances == null || instances.Count == 0)
                    {
                        return null;
                    }
                    // The chosen instance can still have a blank ID, which the next check turns
                    // into a null result.
                    var instanceId = PickMainInstance(instances)?.ID;
                    if (string.IsNullOrWhiteSpace(instanceId))
                    {
                        return null;
                    }
                    // The finally releases the edge request for clusterKey whether the download
                    // returns or throws. It covers only the download, since the earlier returns
                    // sit outside the try.
                    try
                    {
                        await using (var dicomStream = await GetOrthancResolver().GetInstanceDicomStreamAsync(clusterKey, edgeKey, instanceId))
                        using (var buffer = new MemoryStream())
                        {
                            // The whole DICOM file is buffered in memory, and ToArray then copies
                            // it into the returned array.
                            await dicomStream.CopyToAsync(buffer);
                            return buffer.ToArray();
                        }
                    }
                    finally
                    {
                        targetOrthancResolver.ReleaseActiveEdgeInstanceRequest(clusterKey);
                    }
                }

                // The fallback asks the default client by StudyId alone, without cluster or edge
                // keys.
                var children = await _orthancClient.GetChildInstancesAsync(studyId);
                if (children == null || children.Count == 0)
                {
                    return null;
                }
                var id = PickMainInstance(children)?.ID;
                if (string.IsNullOrWhiteSpace(id))
                {
                    return null;
                }
                await using (var dicomStream = await _orthancClient.GetInstanceDicomStreamAsync(id))
                using (var buffer = new MemoryStream())
                {
                    await dicomStream.CopyToAsync(buffer);
                    return buffer.ToArray();
                }
            }
        }

        public async Task PostResultAsync(PostAiResultDto input)
        {
            var study = await FindCrossTenantAsync(input.StudyUid);
            if (study == null)
            {
                return;
            }

            using (CurrentTenant.Change(study.TenantId))
            {
                // The status match ignores case. Any other value, including null, is treated as a
                // finished read.
                if (string.Equals(input.Status, "Failed", StringComparison.OrdinalIgnoreCase))
                {
                    // A failed read keeps the raw JSON but builds no summary and never triggers
                    // report revalidation.
                    study.FailAiFindings(input.RawJson, Clock.Now);
                    await _studies.UpdateAsync(study);
                    return;
                }

                study.SetAiFindings(BuildSummary(input), input.RawJson, Clock.Now);
                await _studies.UpdateAsync(study);
                // Revalidation runs only after the new findings are saved, so the queued job is
                // scheduled after the update.
                await RevalidateReportIfVerifiedAsync(study);
            }
        }

        /// <summary>
        /// When AI findings post into a study whose <see cref="StudyStatus.Verify"/> or
        /// <see cref="StudyStatus.Reverify"/> report was drafted before the classifier answered,
        /// re-run the report validation for the latest verifier.
        /// No-ops unless the ActivateReportValidation setting is on.
        /// </summary>
        private async Task RevalidateReportIfVerifiedAsync(Study study)
        {
            // The checks go from cheapest to dearest: the status check comes first, and only then
            // the setting lookup and the verifier lookup.
            if (study.StudyStatus != StudyStatus.Verify &&
                study.StudyStatus != StudyStatus.Reverify)
            {
                return;
            }

            // An unset setting reads as false, so validation stays off unless it is configured.
            var enabled = await SettingProvider.GetAsync<bool>(
                "Ai.ActivateReportValidation",
                false);
            if (!enabled)
            {
                return;
            }

            // The re-verifier wins when both are set, so a re-verified report is checked on behalf
            // of whoever re-verified it.
            var actor = study.StudyReadOnlyMetaData.ReportReVerifier
                ?? study.StudyReadOnlyMetaData.ReportVerifier;
            if (actor == null)
            {
                return;
            }

            // The job carries the tenant id next to the study id and waits one minute before it
            // runs.
            await _backgroundJobManager.EnqueueAsync(
                new AiValidationJobArgs
                {
                    StudyId = study.Id,
                    ActionMakerUserId = actor.Value,
                    TenantId = study.TenantId
                },
                priority: BackgroundJobPriority.Normal,
                delay: TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// The AI worker is anonymous and its token resolves no tenant, yet studies can live in any
        /// tenant of a shared database — so their lookups must bypass multi-tenancy entirely. The
        /// returned entity still carries its own <c>TenantId</c> for callers to scope by.
        /// </summary>
        private async Task<Study> FindCrossTenantAsync(Guid id)
        {
            using (_dataFilter.Disable<IMultiTenant>())
            {
                // FindAsync gives null for an unknown id, and every caller treats that as "study
                // not found".
                return await _studies.FindAsync(id);
            }
        }

        /// <summary>
        /// The one-line answer shown on the study row. A <c>Normal</c> read is a single answer,
        /// so it is one word and an abnormal read counts what it found.
        /// </summary>
        private static string BuildSummary(PostAiResultDto input)
        {
            if (string.Equals(input.Assessment, "abnormal", StringComparison.OrdinalIgnoreCase))
            {
                // Three findings give "Abnormal — 3 findings", one gives "Abnormal — 1 finding",
                // and a null or empty list gives plain "Abnormal".
                var count = input.Findings?.Count ?? 0;
                return count <= 0 ? "Abnormal" : $"Abnormal — {count} finding{(count == 1 ? string.Empty : "s")}";
            }

            // A blank assessment shows "—". Any other non-abnormal value, not only "normal", shows
            // "Normal".
            return string.IsNullOrWhiteSpace(input.Assessment) ? "—" : "Normal";
        }

        /// <summary>
        /// The instance to read: the one with the largest <c>Rows × Columns</c> — the main image.
        /// Ties are broken by <c>InstanceNumber</c> for determinism. Returns <c>null</c> for an empty
        /// list; a lone instance is its own main image.
        /// </summary>
        private static GetChildInstancesResponse PickMainInstance(List<GetChildInstancesResponse> instances)
        {
            // A 2500×2048 image (5,120,000) beats a 512×512 localizer (262,144). On a tie, the
            // lower InstanceNumber wins, and an unparsable number counts as 0 so it sorts first.
            return instances
                .OrderByDescending(i => Area(i))
                .ThenBy(i => ParseInt(i.MainDicomTags?.InstanceNumber))
                .FirstOrDefault();
        }

        private static long Area(GetChildInstancesResponse i)
        {
            // Casting one side to long makes the product long, so large Rows×Columns values cannot
            // overflow int. Missing tags give an area of 0, which sorts last.
            return (long)ParseInt(i.MainDicomTags?.Rows) * ParseInt(i.MainDicomTags?.Columns);
        }

        private static int ParseInt(string s)
        {
            // Null, blank or non-numeric text parses as 0 rather than throwing.
            return int.TryParse(s, out var n) ? n : 0;
        }
    }
}
