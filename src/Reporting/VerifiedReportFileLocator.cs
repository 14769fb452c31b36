/*
 * Finds the stored file name of a study's latest approved report. It fetches one StudyReport by
 * study and patient identifiers, loads that report's versions, and picks from those with Verified
 * or Corected status.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs.Reporting
{
    public class VerifiedReportFileLocator : ITransientDependency
    {
        private readonly IRepository<StudyReport, Guid> _reportRepository;

        public VerifiedReportFileLocator(IRepository<StudyReport, Guid> reportRepository)
        {
            _reportRepository = reportRepository;
        }

        /// <summary>
        /// Finds the file name of the most recent Verified/Corrected report version (by
        /// <see cref="ReportVersion.DateTime"/>) for the given study, or <c>null</c> if none.
        /// </summary>
        public async Task<string> FindLatestAsync(string studyIdentifier, string patientIdentifier)
        {
            // Only the first report that matches both identifiers is examined.
            var report = await _reportRepository.FirstOrDefaultAsync(x =>
                               x.StudyIdentifier == studyIdentifier && x.PatientIdentifier == patientIdentifier)
                           .ConfigureAwait(false);
            if (report == null)
            {
                return null;
            }

            // The versions collection is loaded explicitly so the filtering below can run in
            // memory.
            await _reportRepository.EnsureCollectionLoadedAsync(report, x => x.ReportVersions).ConfigureAwait(false);

            // Example: a Verified version at 10:00 and a Corected one at 11:00 give the 11:00 file
            // name. With no Verified or Corected version the result is null.
            return report.ReportVersions
                .Where(x => x.ReportStatus == ReportStatusEnum.Verified || x.ReportStatus == ReportStatusEnum.Corected)
                .OrderByDescending(x => x.DateTime)
                .Select(x => x.ReportFileName)
                .FirstOrDefault();
        }
    }
}
