/*
 * Talks to the DICOM engine's HTTP job API in three calls: it starts an archive or media job for a
 * study, reads that job's state, and streams the finished archive into a local file. Each public
 * method builds its own HttpClient through CreateClientAsync, which reads the engine URL and the
 * optional internal API key from settings on every call. A missing setting therefore raises an
 * AbpException on whichever call runs first. The job id returned by StartArchiveJobAsync is what
 * the other two methods need. Every non-success response becomes an AbpException carrying the
 * status and body.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Http;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Settings;

namespace Melteria.Pacs;

/// <summary>
/// Drives the DICOM engine's async job system over its own HTTP API.
///
/// The engine computes the archive under a job it owns and serves it
/// only by id, so the flow has three steps:
///
///   1. POST /studies/{id}/archive or /media with Asynchronous=true.
///   2. Poll /jobs/{id} for its State.
///   3. Stream /jobs/{id}/archive.
///
/// A plain wall-clock timeout is the wrong instrument for the download:
/// a long transfer is healthy as long as bytes keep arriving, so the
/// download idle timeout below measures reads, not elapsed time.
/// </summary>
public class StudyArchiveJobClient : IStudyArchiveJobClient, ITransientDependency
{
    /// <summary>
    /// The name passed to IHttpClientFactory, so any configuration registered under this name
    /// applies to these calls.
    /// </summary>
    public const string HttpClientName = "DicomEngineArchiveJobs";

    /// <summary>
    /// Used both as the FileStream buffer and as the read buffer, so each loop pass moves at most
    /// this many bytes.
    /// </summary>
    private const int CopyBufferSize = 81920;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingProvider _settingProvider;

    public StudyArchiveJobClient(
        IHttpClientFactory httpClientFactory,
        ISettingProvider settingProvider)
    {
        _httpClientFactory = httpClientFactory;
        _settingProvider = settingProvider;
    }

    public async Task<string> StartArchiveJobAsync(
        string dicomStudyId,
        StudyDownloadType type,
        CancellationToken cancellationToken)
    {
        var client = await CreateClientAsync().ConfigureAwait(false);
        // Any type other than MediaOverlay posts to the archive endpoint.
        var segment = type == StudyDownloadType.MediaOverlay ? "media" : "archive";

        // The body serializes to {"Asynchronous":true}, which asks the engine to run the build as
        // a job rather than inline.
        using var response = await client
            .PostAsJsonAsync(
                $"studies/{dicomStudyId}/{segment}",
                new StartArchiveJobRequest(),
                cancellationToken)
            .ConfigureAwait(false);

        await EnsureSuccessAsync(response, $"start {segment} job for {dicomStudyId}")
            .ConfigureAwait(false);

        var job = await response.Content
            .ReadFromJsonAsync<StartArchiveJobResponse>(cancellationToken)
            .ConfigureAwait(false);

        // Covers both a null body and a body without an ID; in either case there is no job to
        // poll.
        if (string.IsNullOrWhiteSpace(job?.Id))
        {
            throw new AbpException(
                "The DICOM engine accepted the archive job but returned no job id.");
        }

        return job.Id;
    }

    public async Task<StudyArchiveJobState> GetJobStateAsync(
        string jobId,
        CancellationToken cancellationToken)
    {
        var client = await CreateClientAsync().ConfigureAwait(false);

        using var response = await client
            .GetAsync($"jobs/{jobId}", cancellationToken)
            .ConfigureAwait(false);

        await EnsureSuccessAsync(response, $"read job {jobId}").ConfigureAwait(false);

        // A JSON null body becomes an exception, so callers never receive a null state, and a null
        // State is mapped to an empty string below.
        var job = await response.Content
            .ReadFromJsonAsync<JobResponse>(cancellationToken)
            .ConfigureAwait(false)
            ?? throw new AbpException($"The DICOM engine returned no state for job {jobId}.");

        // Archived size lives inside Content as a string. When it is
        // missing or unparsable the size is reported as zero.
        return new StudyArchiveJobState
        {
            State = job.State ?? string.Empty,
            Progress = job.Progress,
            ArchiveSizeBytes = ParseSize(job.Content?.ArchiveSize),
            ErrorDescription = job.ErrorDescription,
        };
    }

    public async Task<long> CopyJobArchiveToAsync(
        string jobId,
        string destinationPath,
        TimeSpan idleTimeout,
        CancellationToken cancellationToken)
    {
        var client = await CreateClientAsync().ConfigureAwait(false);

        // ResponseHeadersRead returns once headers arrive, so the archive body is read from the
        // network stream in the loop instead of being buffered whole in memory first.
        using var response = await client
            .GetAsync($"jobs/{jobId}/archive", HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        await EnsureSuccessAsync(response, $"read archive of job {jobId}").ConfigureAwait(false);

        using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // FileMode.Create truncates any existing file at the path, so a repeated copy starts from
        // zero bytes.
        using var destination = new FileStream(
            destinationPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            CopyBufferSize);

        var buffer = new byte[CopyBufferSize];
        long total = 0;

        while (true)
        {
            int read;
            // A fresh timer per read is what makes the timeout idle-based. With a 30-second
            // idleTimeout, a two-hour transfer succeeds as long as each read returns within 30
            // seconds. One read that stalls longer is cancelled, and the cancellation escapes the
            // method as an exception.
            using (var readWindow = new CancellationTokenSource(idleTimeout))
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(
                       cancellationToken, readWindow.Token))
            {
                read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), linked.Token)
                    .ConfigureAwait(false);
            }

            // Zero means end of stream; a short read of fewer bytes simply writes what arrived.
            if (read == 0)
            {
                break;
            }

            // Only the caller's token bounds the write; the idle window covers network reads, not
            // disk.
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                .ConfigureAwait(false);
            total += read;
        }

        // The result counts bytes written: reads of 81920, 81920 and 100 bytes return 163940.
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        return total;
    }

    private async Task<HttpClient> CreateClientAsync()
    {
        // Read on every call, so settings resolve for whatever tenant is current at that moment.
        var baseUrl = await _settingProvider.GetOrNullAsync("Pacs.PacsEngineUrl")
            .ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new AbpException("PacsEngineUrl is not configured for this tenant.");
        }

        var client = _httpClientFactory.CreateClient(HttpClientName);
        // Trimming and re-adding the slash leaves exactly one, so a base ending in /engine or
        // /engine/ becomes /engine/. Relative paths such as jobs/{id} then resolve beneath it
        // instead of replacing its last segment.
        client.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");

        // No client-wide timeout: callers bound the job calls through their
        // cancellation token, and the slow part, reading the archive stream,
        // is guarded by the idle timeout on the copy loop instead.
        client.Timeout = Timeout.InfiniteTimeSpan;

        // When forwarding is on, a missing key fails the call instead of sending the request
        // without it.
        if (await _settingProvider.IsTrueAsync("Pacs.DicomEngineAuthForwardingEnabled")
                .ConfigureAwait(false))
        {
            var apiKey = await _settingProvider.GetOrNullAsync("Pacs.DicomEngineInternalApiKey")
                .ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new AbpException(
                    "DicomEngineInternalApiKey is not configured while auth forwarding is on.");
            }

            client.DefaultRequestHeaders.TryAddWithoutValidation(
                "X-Internal-Api-Key", apiKey);
            client.DefaultRequestHeaders.TryAddWithoutValidation(
                "X-Internal-Service", "pacs");
        }

        return client;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string what)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The engine's body is appended to the message; an empty body leaves only the status text.
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        throw new AbpException(
            $"DICOM engine failed to {what}: {(int)response.StatusCode} {response.StatusCode}. {body}");
    }

    private static long ParseSize(string? value)
    {
        // "1048576" gives 1048576; null, empty, "1.5" or a value beyond long's range gives 0.
        return long.TryParse(value, out var size) ? size : 0;
    }

    private sealed class StartArchiveJobRequest
    {
        // The property name is the engine's own contract.
        [JsonPropertyName("Asynchronous")]
        public bool Asynchronous { get; set; } = true;
    }

    private sealed class StartArchiveJobResponse
    {
        /// <summary>
        /// Maps the engine's upper-case ID field onto Id.
        /// </summary>
        [JsonPropertyName("ID")]
        public string? Id { get; set; }
    }

    private sealed class JobResponse
    {
        [JsonPropertyName("State")]
        public string? State { get; set; }

        /// <summary>
        /// An absent Progress field deserializes to 0.
        /// </summary>
        [JsonPropertyName("Progress")]
        public int Progress { get; set; }

        [JsonPropertyName("ErrorDescription")]
        public string? ErrorDescription { get; set; }

        [JsonPropertyName("Content")]
        public JobContent? Content { get; set; }
    }

    private sealed class JobContent
    {
        [JsonPropertyName("ArchiveSize")]
        public string? ArchiveSize { get; set; }
    }
}
