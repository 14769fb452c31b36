/*
 * Finds the most recent earlier study of the same DICOM patient whose patient id, description and
 * modality match the current study, and optionally its machine AE title. The database narrows
 * candidates by DICOM patient id and date, newest first, and the text fields are compared in
 * memory.
 */
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;

namespace Melteria.Pacs;

public class PriorStudyLocator(
    IRepository<Study, Guid> _studyRepository,
    IAsyncQueryableExecuter _asyncExecuter) : ITransientDependency
{
    private const int CandidateLimit = 200;

    /// <summary>
    /// Returns null when any field used for matching is blank. The AE title is required only when
    /// sameMachine is set, because &amp;&amp; binds tighter than ||. A minimumGap of 30 days
    /// accepts only studies dated strictly more than 30 days before the current one.
    /// </summary>
    public async Task<Study?> FindPreviousAsync(Study current, bool sameMachine = false, TimeSpan? minimumGap = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(current.DicomPatientId) ||
            string.IsNullOrWhiteSpace(current.PatientId) ||
            string.IsNullOrWhiteSpace(current.StudyDescription) ||
            string.IsNullOrWhiteSpace(current.Modality) ||
            sameMachine && string.IsNullOrWhiteSpace(current.MachineAeTitle))
        {
            return null;
        }

        var before = minimumGap.HasValue ? current.StudyDate - minimumGap.Value : current.StudyDate;

        // Server-side candidate fetch.
        var query = (await _studyRepository.GetQueryableAsync().ConfigureAwait(false))
            .Where(x => x.Id != current.Id
                     && x.StudyDate < before
                     && x.DicomPatientId == current.DicomPatientId)
            .OrderByDescending(x => x.StudyDate)
            .Take(CandidateLimit);

        // At most the 200 newest candidates are fetched, so a matching study older than all of
        // them is not found.
        var candidates = await _asyncExecuter.ToListAsync(query, cancellationToken).ConfigureAwait(false);

        return candidates.FirstOrDefault(x =>
            Matches(x.PatientId, current.PatientId) &&
            Matches(x.StudyDescription, current.StudyDescription) &&
            Matches(x.Modality, current.Modality) &&
            (!sameMachine || Matches(x.MachineAeTitle, current.MachineAeTitle)));
    }

    /// <summary>
    /// A blank candidate never matches. Both sides are trimmed and compared ignoring case, so " ct
    /// " matches "CT".
    /// </summary>
    private static bool Matches(string? candidate, string expected)
        => !string.IsNullOrWhiteSpace(candidate) && string.Equals(candidate.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
}
