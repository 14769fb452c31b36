/*
 * Deletes a study from the DICOM engine through the Orthanc client, under the job's tenant, but
 * only after fetching it and finding a non-blank AnonymizedFrom value. A blank id, a study that
 * returns 404, or a study with no anonymization source ends the job quietly with nothing deleted.
 * A failed delete is logged and rethrown, so the job run fails rather than completing.
 */
using Melteria.Pacs.JobArgs;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Refit;

namespace Melteria.Pacs.Workers
{
    /// <summary>
    /// Deletes an anonymized (de-identified) study copy from the DICOM
    /// Engine. A study that is already gone, or that is not an anonymized
    /// copy, is left alone.
    /// </summary>
    public class DeleteAnonymizedCopyJob : AsyncBackgroundJob<DeleteAnonymizedCopyJobArgs>, ITransientDependency
    {
        private readonly ICurrentTenant _currentTenant;
        private readonly IAbpLazyServiceProvider _lazyServiceProvider;
        private readonly ILogger<DeleteAnonymizedCopyJob> _logger;

        public DeleteAnonymizedCopyJob(
            ICurrentTenant currentTenant,
            IAbpLazyServiceProvider lazyServiceProvider,
            ILogger<DeleteAnonymizedCopyJob> logger)
        {
            _currentTenant = currentTenant;
            _lazyServiceProvider = lazyServiceProvider;
            _logger = logger;
        }

        public override async Task ExecuteAsync(DeleteAnonymizedCopyJobArgs args)
        {
            // A blank id returns before any tenant switch or client resolution, and the job counts
            // as done.
            if (string.IsNullOrWhiteSpace(args.DicomStudyId))
            {
                return;
            }

            using (_currentTenant.Change(args.TenantId))
            {
                // The client is resolved here, inside the tenant scope, rather than injected
                // through the constructor.
                IOrthancClient orthancClient =
                    _lazyServiceProvider.LazyGetRequiredService<IOrthancClient>();

                GetStudyResponse study;
                try
                {
                    study = await orthancClient.GetStudyAsync(args.DicomStudyId)
                        .ConfigureAwait(false);
                }
                catch (ApiException ex) when (ex.StatusCode ==
                                              System.Net.HttpStatusCode.NotFound)
                {
                    // A 404 means the study is already gone, so the job ends without error. Any
                    // other API error propagates and fails the run.
                    return;
                }

                // Only a study that records its anonymization source is deleted.
                if (string.IsNullOrWhiteSpace(study?.AnonymizedFrom))
                {
                    // The null-conditional access treats a null response the same as a study with
                    // no recorded source.
                    return;
                }

                try
                {
                    await orthancClient.DeleteStudyAsync(args.DicomStudyId)
                        .ConfigureAwait(false);
                    _logger.LogWarning(
                        "Swept orphaned anonymized copy {DicomStudyId} from the DICOM Engine",
                        args.DicomStudyId);
                }
                catch (Exception ex)
                {
                    _logger.LogError(
                        ex,
                        "Failed to sweep orphaned anonymized copy {DicomStudyId}",
                        args.DicomStudyId);
                    // Rethrowing after logging passes the failure to the background job system
                    // instead of ending the run as a success.
                    throw;
                }
            }
        }
    }
}
