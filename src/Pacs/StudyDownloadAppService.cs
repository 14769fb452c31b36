/*
 * Queues zipped study downloads as background jobs and serves the finished file to the user who
 * requested it. All state lives in three distributed caches, each written with the same retention
 * expiry. The first holds one item per request, keyed by request id. The second holds a dedupe
 * handle per user, study and download type that points at the current request. The third holds a
 * per-user index of request ids. A new request writes all three caches and then enqueues a job. A
 * repeated request reuses the live item instead. Listing, fetching and reuse drop any completed
 * entry whose spool file no longer exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Pacs.JobArgs;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Caching;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace Melteria.Pacs.Pacs
{
    [Authorize("Pacs.study.Default")]
    public partial class StudyDownloadAppService : PacsAppService, IStudyDownloadAppService
    {
        /// <summary>
        /// The set of invalid characters is platform-dependent, and it is read once for every use
        /// of SanitizeFileName.
        /// </summary>
        private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();

        private readonly IRepository<Study, Guid> _studyRepository;
        private readonly IDistributedCache<StudyDownloadCacheItem> _cache;
        private readonly IDistributedCache<StudyDownloadHandleCacheItem> _dedupeCache;
        private readonly IDistributedCache<StudyDownloadIndexCacheItem> _indexCache;
        private readonly IBackgroundJobManager _backgroundJobManager;
        private readonly Mediator.IMediator _mediator;

        public StudyDownloadAppService(
            IRepository<Study, Guid> studyRepository,
            IDistributedCache<StudyDownloadCacheItem> cache,
            IDistributedCache<StudyDownloadHandleCacheItem> dedupeCache,
            IDistributedCache<StudyDownloadIndexCacheItem> indexCache,
            IBackgroundJobManager backgroundJobManager,
            Mediator.IMediator mediator)
        {
            _studyRepository = studyRepository;
            _cache = cache;
            _dedupeCache = dedupeCache;
            _indexCache = indexCache;
            _backgroundJobManager = backgroundJobManager;
            _mediator = mediator;
        }

        /// <summary>
        /// The permission for the requested type is checked before the study lookup, so a caller
        /// without that permission is refused even when the study does not exist.
        /// </summary>
        public async Task<ResultDto<StudyDownloadStatusDto>> RequestDownloadAsync(StudyDownloadRequestDto input)
        {
            await AuthorizeForTypeAsync(input.Type);

            var study = await _studyRepository.FindAsync(input.StudyId);
            if (study == null)
            {
                return Result.Fail<StudyDownloadStatusDto>(L["StudyNotFound"]).ToResultDto();
            }

            // The study is marked as viewed on every request, including requests that end up
            // reusing an existing download.
            await MarkViewedAsync(study.Id);

            // A reused item is returned as-is with AlreadyInProgress set, and no job is enqueued.
            // The reused item may already be Completed.
            var existing = await FindReusableAsync(input.StudyId, input.Type);
            if (existing != null)
            {
                var inProgress = ToStatusDto(existing);
                inProgress.AlreadyInProgress = true;
                return Result.Ok(inProgress).ToResultDto();
            }

            var item = new StudyDownloadCacheItem
            {
                RequestId = GuidGenerator.Create(),
                StudyId = study.Id,
                DicomStudyId = study.DicomStudyId,
                Type = input.Type,
                RequestedByUserId = CurrentUser.GetId(),
                FileName = BuildFileName(input, study)
            };

            // The item is written before the job is enqueued because the job arguments carry only
            // the request id and tenant id. Everything else has to be read from this cache entry.
            await _cache.SetAsync(StudyDownloadCacheItem.KeyFor(item.RequestId), item, EntryOptions());
            await _dedupeCache.SetAsync(
                StudyDownloadCacheItem.DedupeKeyFor(item.RequestedByUserId, item.StudyId, item.Type),
                new StudyDownloadHandleCacheItem { RequestId = item.RequestId },
                EntryOptions());
            await AddToIndexAsync(item.RequestedByUserId, item.RequestId);

            // The dedupe handle is overwritten here, so a stale handle that pointed at an expired
            // or cancelled request now points at this one.
            await _backgroundJobManager.EnqueueAsync(new StudyDownloadJobArgs
            {
                RequestId = item.RequestId,
                TenantId = CurrentTenant.Id
            });

            return Result.Ok(ToStatusDto(item)).ToResultDto();
        }

        public async Task<ResultDto<StudyDownloadStatusDto>> GetDownloadStatusAsync(Guid requestId)
        {
            var item = await FindOwnAsync(requestId);
            if (item == null)
            {
                return Result.Fail<StudyDownloadStatusDto>(L["StudyDownloadRequestNotFound"]).ToResultDto();
            }

            return Result.Ok(ToStatusDto(item)).ToResultDto();
        }

        public async Task<ResultDto<List<StudyDownloadStatusDto>>> GetMyDownloadsAsync()
        {
            var userId = CurrentUser.GetId();
            var index = await _indexCache.GetAsync(StudyDownloadIndexCacheItem.IndexKey(userId));
            var results = new List<StudyDownloadStatusDto>();
            if (index == null)
            {
                return Result.Ok(results).ToResultDto();
            }

            var live = new List<Guid>();
            // Entries are skipped when their item has expired, when another user owns the item, or
            // when the item is Completed but its spool file is gone. Items in any other status are
            // still listed.
            foreach (var requestId in index.RequestIds)
            {
                var item = await _cache.GetAsync(StudyDownloadCacheItem.KeyFor(requestId));
                if (item == null || item.RequestedByUserId != userId)
                {
                    continue;
                }

                if (item.Status == StudyDownloadStatus.Completed
                    && (string.IsNullOrWhiteSpace(item.SpoolPath) || !File.Exists(item.SpoolPath)))
                {
                    continue;
                }

                live.Add(requestId);
                results.Add(ToStatusDto(item));
            }

            // The index is rewritten only when something was dropped. For example, 5 ids with 2
            // expired leaves 3 live ids, and that triggers a save. The save also restarts the
            // index's expiry.
            if (live.Count != index.RequestIds.Count)
            {
                index.RequestIds = live;
                await _indexCache.SetAsync(StudyDownloadIndexCacheItem.IndexKey(userId), index, EntryOptions());
            }

            return Result.Ok(results).ToResultDto();
        }

        /// <summary>
        /// Calling Remove before Add moves a repeated id to the end, so the list stays ordered
        /// oldest-first with no duplicates. When the count reaches MaxEntries + 2, RemoveRange(0,
        /// 2) drops the two oldest ids.
        /// </summary>
        private async Task AddToIndexAsync(Guid userId, Guid requestId)
        {
            var key = StudyDownloadIndexCacheItem.IndexKey(userId);
            var index = await _indexCache.GetAsync(key) ?? new StudyDownloadIndexCacheItem();
            index.RequestIds.Remove(requestId);
            index.RequestIds.Add(requestId);

            if (index.RequestIds.Count > StudyDownloadIndexCacheItem.MaxEntries)
            {
                index.RequestIds.RemoveRange(0, index.RequestIds.Count - StudyDownloadIndexCacheItem.MaxEntries);
            }

            await _indexCache.SetAsync(key, index, EntryOptions());
        }

        public async Task<IRemoteStreamContent> FetchAsync(Guid requestId)
        {
            // FindOwnAsync returns null for another user's request, so that request gets the same
            // not-found error as an unknown id.
            var item = await FindOwnAsync(requestId) ?? throw new UserFriendlyException(L["StudyDownloadRequestNotFound"]);
            // Permission is checked again at fetch time against the type stored with the request.
            await AuthorizeForTypeAsync(item.Type);

            if (item.Status != StudyDownloadStatus.Completed || string.IsNullOrWhiteSpace(item.SpoolPath))
            {
                throw new UserFriendlyException(L["StudyDownloadNotReady"]);
            }

            if (!File.Exists(item.SpoolPath))
            {
                // This clears the item and its dedupe handle but leaves the id in the user index.
                // GetMyDownloadsAsync later prunes that id because its item is gone.
                await RemoveAsync(item);
                throw new UserFriendlyException(L["StudyDownloadExpired"]);
            }

            // FetchedAt records only the first fetch. Saving the item again restarts its expiry
            // for a full retention window from now.
            if (!item.FetchedAt.HasValue)
            {
                item.FetchedAt = Clock.Now;
                await _cache.SetAsync(StudyDownloadCacheItem.KeyFor(item.RequestId), item, EntryOptions());
            }

            // FileShare.Read lets concurrent fetches of the same spool file proceed. The buffer
            // and the sequential, asynchronous options suit one forward pass over a large zip.
            var stream = new FileStream(
                item.SpoolPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 81920,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // No length is given, and the stream is passed with disposal enabled, so the returned
            // content owns the FileStream.
            return new RemoteStreamContent(stream, item.FileName, "application/zip", null, true);
        }

        private async Task AuthorizeForTypeAsync(StudyDownloadType type)
        {
            // Any type other than DicomDir falls back to the DownloadStudy permission.
            await AuthorizationService.CheckAsync(type == StudyDownloadType.DicomDir
                ? "Pacs.study.DownloadDicomDir"
                : "Pacs.study.DownloadStudy");
        }

        private async Task<StudyDownloadCacheItem?> FindOwnAsync(Guid requestId)
        {
            var item = await _cache.GetAsync(StudyDownloadCacheItem.KeyFor(requestId));
            return item != null && item.RequestedByUserId == CurrentUser.GetId() ? item : null;
        }

        /// <summary>
        /// Reuse fails when there is no handle, when the item has expired, or when the item was
        /// Cancelled. A Completed item whose file is missing is purged and is not reused. Any other
        /// status is returned for reuse.
        /// </summary>
        private async Task<StudyDownloadCacheItem?> FindReusableAsync(Guid studyId, StudyDownloadType type)
        {
            var userId = CurrentUser.GetId();
            var handle = await _dedupeCache.GetAsync(StudyDownloadCacheItem.DedupeKeyFor(userId, studyId, type));
            if (handle == null)
            {
                return null;
            }

            var item = await _cache.GetAsync(StudyDownloadCacheItem.KeyFor(handle.RequestId));
            if (item == null || item.Status == StudyDownloadStatus.Cancelled)
            {
                return null;
            }

            if (item.Status == StudyDownloadStatus.Completed)
            {
                if (string.IsNullOrWhiteSpace(item.SpoolPath) || !File.Exists(item.SpoolPath))
                {
                    await RemoveAsync(item);
                    return null;
                }
            }

            return item;
        }

        /// <summary>
        /// This removes the request item and its dedupe handle; the user index is left for
        /// GetMyDownloadsAsync to prune.
        /// </summary>
        private async Task RemoveAsync(StudyDownloadCacheItem item)
        {
            await _cache.RemoveAsync(StudyDownloadCacheItem.KeyFor(item.RequestId));
            await _dedupeCache.RemoveAsync(StudyDownloadCacheItem.DedupeKeyFor(item.RequestedByUserId, item.StudyId, item.Type));
        }

        /// <summary>
        /// The caches share one absolute retention window, counted from each write.
        /// </summary>
        internal static DistributedCacheEntryOptions EntryOptions()
        {
            return new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = StudyDownloadRetention.Window
            };
        }

        private static string BuildFileName(StudyDownloadRequestDto input, Study study)
        {
            if (!string.IsNullOrWhiteSpace(input.FileName))
            {
                return SanitizeFileName(input.FileName);
            }

            // PatientId "P1" with StudyId "S9" gives "P1_S9.zip". An empty PatientId gives
            // "S9.zip". A caller-supplied name skips this step and is only sanitized.
            var baseName = string.IsNullOrWhiteSpace(study.PatientId)
                ? study.StudyId
                : study.PatientId + "_" + study.StudyId;
            return SanitizeFileName(baseName + ".zip");
        }

        private static string SanitizeFileName(string value)
        {
            // Each invalid character becomes '_', and ".zip" is appended unless the name already
            // ends with it, compared case-insensitively. For example, "a/b" becomes "a_b.zip",
            // while "Scan.ZIP" is kept unchanged.
            var safe = new string(value.Select(c => InvalidFileNameChars.Contains(c) ? '_' : c).ToArray());
            return safe.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? safe : safe + ".zip";
        }
    }
}
