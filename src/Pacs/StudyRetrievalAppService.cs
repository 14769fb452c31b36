/*
 * Queues a fetch of a central study's images from its branch DICOM engine, and reports how that
 * fetch is progressing. RequestRetrievalAsync checks that the study exists and reuses any Queued
 * or Fetching request for it. Otherwise it requires the branch to have an engine base URL and
 * resolves the study's identifier on that engine. It then stores a new StudyRetrievalRequest and
 * enqueues a job carrying the request id and tenant id. GetRetrievalStatusAsync reads back the
 * newest request for a study, and both endpoints build their status through ToStatusDto.
 */
using FluentResults;
using Melteria.Pacs.JobArgs;
using Melteria.Shared.Application;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace Melteria.Pacs.Pacs;

/// <summary>
/// Fetches a central study's images onto its branch engine by queuing a background job.
/// The progress endpoints report on the <see cref="StudyRetrievalRequest"/>.
/// </summary>
[Authorize("Pacs.study.Default")]
public class StudyRetrievalAppService : PacsAppService, IStudyRetrievalAppService
{
    private readonly IRepository<Study, Guid> _studyRepository;
    private readonly IRepository<Branch, Guid> _branchRepository;
    private readonly IRepository<StudyRetrievalRequest, Guid> _requestRepository;
    private readonly IBranchOrthancClientFactory _branchClientFactory;
    private readonly IBackgroundJobManager _backgroundJobManager;

    public StudyRetrievalAppService(
        IRepository<Study, Guid> studyRepository,
        IRepository<Branch, Guid> branchRepository,
        IRepository<StudyRetrievalRequest, Guid> requestRepository,
        IBranchOrthancClientFactory branchClientFactory,
        IBackgroundJobManager backgroundJobManager)
    {
        _studyRepository = studyRepository;
        _branchRepository = branchRepository;
        _requestRepository = requestRepository;
        _branchClientFactory = branchClientFactory;
        _backgroundJobManager = backgroundJobManager;
    }

    public async Task<ResultDto<StudyRetrievalStatusDto>> RequestRetrievalAsync(Guid studyId)
    {
        var study = await _studyRepository.FindAsync(studyId);
        if (study == null)
        {
            return Result.Fail<StudyRetrievalStatusDto>(L["StudyNotFound"]).ToResultDto<StudyRetrievalStatusDto>();
        }

        // If a request is already active, its status is returned flagged AlreadyInProgress instead
        // of inserting a second request and job for the same study.
        var inFlight = await FindInFlightAsync(studyId);
        if (inFlight != null)
        {
            var existing = ToStatusDto(inFlight);
            existing.AlreadyInProgress = true;
            return Result.Ok(existing).ToResultDto();
        }

        var branch = await _branchRepository.FindAsync(study.BranchId);
        // A missing branch and a branch with no engine URL both fail here. ResolveOnBranchAsync
        // depends on this check because it hands that URL straight to the client factory.
        if (branch?.GetDicomEngineBaseUrlOrNull() == null)
        {
            return Result.Fail<StudyRetrievalStatusDto>(L["BranchRetrievalNotConfigured"]).ToResultDto<StudyRetrievalStatusDto>();
        }

        var lookup = await ResolveOnBranchAsync(branch, study);
        // The lookup's FailureReason, "NotFoundOnBranch" or "BranchUnreachable", is not passed on,
        // so both cases produce the same StudyNotFoundOnBranch error.
        if (lookup.BranchDicomStudyId == null)
        {
            return Result.Fail<StudyRetrievalStatusDto>(L["StudyNotFoundOnBranch"]).ToResultDto<StudyRetrievalStatusDto>();
        }

        var requestResult = StudyRetrievalRequest.TryCreate(
            GuidGenerator.Create(),
            study.Id,
            branch.Id,
            lookup.BranchDicomStudyId,
            CurrentUser.GetId());
        // Errors from TryCreate are forwarded unchanged, and nothing is stored or queued.
        if (requestResult.IsFailed)
        {
            return Result.Fail<StudyRetrievalStatusDto>(requestResult.Errors).ToResultDto<StudyRetrievalStatusDto>();
        }

        // The row is written before the job is enqueued, because the job arguments carry only the
        // request Id and tenant id, not the request data.
        await _requestRepository.InsertAsync(requestResult.Value);

        // Queue the fetch as a background job; the response itself returns immediately.
        await _backgroundJobManager.EnqueueAsync(
            new StudyRetrievalJobArgs
            {
                RequestId = requestResult.Value.Id,
                TenantId = CurrentTenant.Id
            },
            BackgroundJobPriority.Normal);

        // The returned status is that of the freshly created request, taken before the background
        // job has run.
        return Result.Ok(ToStatusDto(requestResult.Value)).ToResultDto();
    }

    public async Task<ResultDto<StudyRetrievalStatusDto>> GetRetrievalStatusAsync(Guid studyId)
    {
        // Requests in any status count here, including finished ones. When a study has no request,
        // the result is a success wrapping null rather than a failure.
        var requests = await _requestRepository.GetListAsync(x => x.StudyId == studyId);
        var latest = requests.OrderByDescending(x => x.CreationTime).FirstOrDefault();
        return Result.Ok(latest == null ? null : ToStatusDto(latest)).ToResultDto();
    }

    /// <summary>
    /// Resolves the lifecycle-active (Queued/Fetching) retrieval for <paramref name="studyId"/>, if
    /// any, so the queue request short-circuits onto one job instead of spawning duplicates.
    /// </summary>
    private async Task<StudyRetrievalRequest> FindInFlightAsync(Guid studyId)
    {
        // If several active requests match, the one with the latest CreationTime is returned.
        var requests = await _requestRepository.GetListAsync(x =>
            x.StudyId == studyId &&
            (x.Status == StudyRetrievalRequestStatus.Queued || x.Status == StudyRetrievalRequestStatus.Fetching));
        return requests.OrderByDescending(x => x.CreationTime).FirstOrDefault();
    }

    /// <summary>
    /// Resolves the study's identifier on the branch engine — prefers the branch id, falls back
    /// to the DICOM Study Instance UID.
    /// </summary>
    private async Task<BranchLookupResult> ResolveOnBranchAsync(Branch branch, Study study)
    {
        // Any exception from the factory, the id lookup or the find query ends in the outer catch,
        // so callers get a null id rather than an exception.
        try
        {
            var client = _branchClientFactory.Create(branch.GetDicomEngineBaseUrlOrNull());

            // The first attempt treats the stored DicomStudyId as the engine's own study id. A 404
            // falls through to the UID search, and so does a null response or a null ID. Any other
            // API error goes to the outer catch.
            if (!string.IsNullOrWhiteSpace(study.DicomStudyId))
            {
                try
                {
                    var byId = await client.GetStudyAsync(study.DicomStudyId);
                    if (byId?.ID != null)
                    {
                        return new BranchLookupResult(byId.ID, null);
                    }
                }
                catch (Refit.ApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    // fall through to the study-UID query
                }
            }

            if (!string.IsNullOrWhiteSpace(study.StudyUid))
            {
                // This is a study-level search on StudyInstanceUID, and the first match that has a
                // non-null ID is used.
                var request = new OrthancFindRequest
                {
                    Level = "Study",
                    Query = new Dictionary<string, string> { ["StudyInstanceUID"] = study.StudyUid },
                    Expand = true
                };
                var matches = await client.FindStudiesAsync(request);
                var match = matches?.FirstOrDefault(m => m.ID != null);
                if (match != null)
                {
                    return new BranchLookupResult(match.ID, null);
                }
            }

            // This is reached when both identifiers are blank or when neither lookup found the
            // study.
            return new BranchLookupResult(null, "NotFoundOnBranch");
        }
        catch (Exception ex)
        {
            // The {Url} placeholder is filled with branch.PacsRouterRealIP, not with the engine
            // base URL used to create the client.
            Logger.LogWarning(ex,
                "Branch DICOM engine {Url} unreachable while looking up study {StudyId}",
                branch.PacsRouterRealIP, study.Id);
            return new BranchLookupResult(null, "BranchUnreachable");
        }
    }

    /// <summary>
    /// AlreadyInProgress keeps its default value here; only the reuse path in RequestRetrievalAsync
    /// sets it.
    /// </summary>
    private static StudyRetrievalStatusDto ToStatusDto(StudyRetrievalRequest request) => new()
    {
        RequestId = request.Id,
        Status = request.Status,
        InstancesTotal = request.InstancesTotal,
        InstancesDone = request.InstancesDone,
        FailureReason = request.FailureReason
    };

    /// <summary>Outcome of resolving a central study on its branch engine.</summary>
    private sealed record BranchLookupResult(string BranchDicomStudyId, string FailureReason);
}
