/*
 * Produces turnaround statistics for reports. It selects studies whose report creation time lies
 * within a reporting window, narrowed by the caller's allowed modalities and optional branch ids.
 * It counts studies lacking complete in-window timings and projects the remaining ones into a slim
 * shape. Build groups the projections by modality, branch or reporter. For each group, Segment
 * computes the count plus median, 90th percentile, minimum and maximum hours for the
 * created-to-reported, reported-to-verified and created-to-verified intervals, using Percentile on
 * the sorted hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs.Statistics;


[Authorize("Statistics.Turnaround")]
public partial class TurnaroundAppService : PacsAppService, ITurnaroundAppService
{
    private const int MaxRangeDays = 366;

    private readonly IRepository<Study, Guid> _studyRepository;
    private readonly IRepository<Branch, Guid> _branchRepository;
    private readonly ICurrentUserModalityRestriction _modalityRestriction;

    public TurnaroundAppService(
        IRepository<Study, Guid> studyRepository,
        IRepository<Branch, Guid> branchRepository,
        ICurrentUserModalityRestriction modalityRestriction)
    {
        _studyRepository = studyRepository;
        _branchRepository = branchRepository;
        _modalityRestriction = modalityRestriction;
    }

    public async Task<ResultDto<TurnaroundReportDto>> GetTurnaroundAsync(
        DateTime from,
        DateTime to,
        string groupBy,
        List<Guid> branchIds)
    {
        // Only unrecognized text yields null. A null, empty or whitespace groupBy falls back to
        // Modality.
        var grouping = ParseGrouping(groupBy);
        if (grouping == null)
        {
            return ResultDto<TurnaroundReportDto>.Failure("Invalid argument",
                $"Unsupported groupBy '{groupBy}'. Use Modality, Branch or Reporter.");
        }

        // All later filters use rangeStart and rangeEnd rather than the raw from and to values.
        var (rangeStart, rangeEnd) = GetReportingWindow(from, to);
        var allowedModalities = await _modalityRestriction.GetAllowedModalitiesAsync().ConfigureAwait(false);

        var studiesQueryable = await _studyRepository.GetQueryableAsync().ConfigureAwait(false);

        // Base filter: the report was created within the inclusive window.
        Expression<Func<Study, bool>> predicate = s =>
            s.StudyReadOnlyMetaData.ReportCreationDateTime != null &&
            s.StudyReadOnlyMetaData.ReportCreationDateTime >= rangeStart &&
            s.StudyReadOnlyMetaData.ReportCreationDateTime <= rangeEnd;

        // The pattern is false for a null array and for an empty one, so both mean no modality
        // restriction.
        if (allowedModalities is { Length: > 0 })
        {
            predicate = predicate.And(s => allowedModalities.Contains(s.Modality));
        }

        // branchIds must not be null; an empty list means all branches.
        if (branchIds.Count > 0)
        {
            predicate = predicate.And(s => branchIds.Contains(s.BranchId));
        }

        studiesQueryable = studiesQueryable.Where(predicate);
        // Within the already filtered set, this counts studies whose report or verification time
        // is missing or outside the window. Those studies are excluded from the projections below.
        long studiesWithoutCompleteTimings = await AsyncExecuter.LongCountAsync(
            studiesQueryable.Where(s =>
                s.StudyReadOnlyMetaData.ReportCreationDateTime == null ||
                s.StudyReadOnlyMetaData.ReportReportDateTime == null ||
                s.StudyReadOnlyMetaData.ReportVerificationDateTime == null ||
                s.StudyReadOnlyMetaData.ReportCreationDateTime < rangeStart ||
                s.StudyReadOnlyMetaData.ReportCreationDateTime > rangeEnd ||
                s.StudyReadOnlyMetaData.ReportReportDateTime < rangeStart ||
                s.StudyReadOnlyMetaData.ReportReportDateTime > rangeEnd ||
                s.StudyReadOnlyMetaData.ReportVerificationDateTime < rangeStart ||
                s.StudyReadOnlyMetaData.ReportVerificationDateTime > rangeEnd)).ConfigureAwait(false);

        // Only studies with all three timestamps inside the window are projected. Reporter prefers
        // the assigned user over the report's reporter, and a null modality becomes an empty
        // string.
        var projections = await AsyncExecuter.ToListAsync(studiesQueryable
            .Where(s =>
                s.StudyReadOnlyMetaData.ReportCreationDateTime != null &&
                s.StudyReadOnlyMetaData.ReportReportDateTime != null &&
                s.StudyReadOnlyMetaData.ReportVerificationDateTime != null &&
                s.StudyReadOnlyMetaData.ReportCreationDateTime >= rangeStart &&
                s.StudyReadOnlyMetaData.ReportCreationDateTime <= rangeEnd &&
                s.StudyReadOnlyMetaData.ReportReportDateTime >= rangeStart &&
                s.StudyReadOnlyMetaData.ReportReportDateTime <= rangeEnd &&
                s.StudyReadOnlyMetaData.ReportVerificationDateTime >= rangeStart &&
                s.StudyReadOnlyMetaData.ReportVerificationDateTime <= rangeEnd)
            .Select(s => new TurnaroundProjection
            {
                BranchId = s.BranchId,
                Modality = s.Modality ?? string.Empty,
                Reporter = s.AssignedUserId ?? s.StudyReadOnlyMetaData.ReportReporter,
                Created = s.StudyReadOnlyMetaData.ReportCreationDateTime,
                Reported = s.StudyReadOnlyMetaData.ReportReportDateTime,
                Verified = s.StudyReadOnlyMetaData.ReportVerificationDateTime
            })).ConfigureAwait(false);

        // Without a branch filter every branch is loaded, so a name can be resolved for any branch
        // group.
        var branches = branchIds.Count > 0
            ? await _branchRepository.GetListAsync(b => branchIds.Contains(b.Id)).ConfigureAwait(false)
            : await _branchRepository.GetListAsync().ConfigureAwait(false);

        // Grouping before ToDictionary tolerates duplicate ids by keeping the first name.
        var branchNames = branches
            .GroupBy(b => b.Id)
            .ToDictionary(g => g.Key, g => g.First().Name);

        var groups = Build(projections, grouping.Value, branchNames);

        // TotalStudies sums the group sizes, so it equals the projected count and excludes
        // StudiesWithoutCompleteTimings.
        var report = new TurnaroundReportDto
        {
            From = rangeStart,
            To = rangeEnd,
            GroupBy = grouping == Grouping.Branch ? "Branch" : grouping == Grouping.Reporter ? "Reporter" : "Modality",
            TotalStudies = groups.Sum(g => g.Studies),
            StudiesWithoutCompleteTimings = studiesWithoutCompleteTimings,
            Groups = groups
        };

        return ResultDto<TurnaroundReportDto>.Success(report);
    }

    private static List<TurnaroundGroupDto> Build(
        List<TurnaroundProjection> studies,
        Grouping grouping,
        IReadOnlyDictionary<Guid, string> branchNames)
    {
        // Groups are ordered by study count, largest first. In Branch grouping the name comes from
        // branchNames when it is present and not blank; otherwise it is "Unknown".
        var groups = studies
            .GroupBy(s => GroupKey(s, grouping))
            .Select(g => new TurnaroundGroupDto
            {
                Id = g.Key.Id,
                Name = grouping == Grouping.Branch && g.Key.Id is { } id && branchNames.TryGetValue(id, out var branchName) && !string.IsNullOrWhiteSpace(branchName) ? branchName : g.Key.Name,
                Studies = g.LongCount(),
                CreatedToReported = Segment(g, s => s.Created, s => s.Reported),
                ReportedToVerified = Segment(g, s => s.Reported, s => s.Verified),
                CreatedToVerified = Segment(g, s => s.Created, s => s.Verified)
            })
            .OrderByDescending(x => x.Studies)
            .ToList();

        return groups;
    }

    /// <summary>
    /// The key is a value-compared (Name, Id) tuple. Branch keys on BranchId, and Reporter keys on
    /// the reporter id, named by its text or "Unassigned" when null. Modality keys on its name with
    /// a null id, so all blank modalities share "N/A".
    /// </summary>
    private static (string Name, Guid? Id) GroupKey(TurnaroundProjection study, Grouping grouping)
        => grouping switch
        {
            Grouping.Branch => ("Unknown", study.BranchId),
            Grouping.Reporter => (study.Reporter?.ToString() ?? "Unassigned", study.Reporter),
            _ => (string.IsNullOrWhiteSpace(study.Modality) ? "N/A" : study.Modality, null)
        };

    private static TurnaroundSegmentDto Segment(
        IEnumerable<TurnaroundProjection> studies,
        Func<TurnaroundProjection, DateTime?> start,
        Func<TurnaroundProjection, DateTime?> end)
    {
        // Pairs with a missing time or a negative duration are dropped. The hours are sorted
        // ascending because Percentile and the min and max picks rely on that order.
        var hours = studies
            .Select(s => new { Start = start(s), End = end(s) })
            .Where(x => x.Start is not null && x.End is not null && x.End >= x.Start)
            .Select(x => (x.End!.Value - x.Start!.Value).TotalHours)
            .OrderBy(h => h)
            .ToList();

        // An empty segment returns a default DTO, so Percentile is never reached with an empty
        // list.
        if (hours.Count == 0)
        {
            return new TurnaroundSegmentDto();
        }

        return new TurnaroundSegmentDto
        {
            Count = hours.Count,
            MedianHours = Round(Percentile(hours, 0.5)),
            P90Hours = Round(Percentile(hours, 0.9)),
            MinHours = Round(hours[0]),
            MaxHours = Round(hours[^1])
        };
    }

    /// <summary>Linear-interpolation percentile over an already-sorted list.</summary>
    private static double Percentile(IReadOnlyList<double> sorted, double p)
    {
        if (sorted.Count == 1)
        {
            return sorted[0];
        }

        // Example: for hours [1, 2, 4, 10] and p = 0.9, rank is 2.7, lower is 2 and upper is 3,
        // giving 4 + 0.7 × 6 = 8.2. For p = 0.5, rank is 1.5, giving 2 + 0.5 × 2 = 3.
        var rank = (sorted.Count - 1) * p;
        var lower = (int)Math.Floor(rank);
        // The clamp keeps p = 1 inside the list; in that case rank - lower is 0 and the last value
        // is returned.
        var upper = Math.Min(lower + 1, sorted.Count - 1);
        return sorted[lower] + (rank - lower) * (sorted[upper] - sorted[lower]);
    }

    /// <summary>
    /// Rounds to two decimals using Math.Round's default midpoint rule, which rounds to even.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 2);

    /// <summary>
    /// Matching ignores letter case and surrounding whitespace.
    /// </summary>
    private static Grouping? ParseGrouping(string? groupBy)
        => groupBy?.Trim().ToLowerInvariant() switch
        {
            "modality" or "" or null => Grouping.Modality,
            "branch" => Grouping.Branch,
            "reporter" => Grouping.Reporter,
            _ => null
        };

    /// <summary>
    /// Selected inside the database query, so only these six values are materialized instead of
    /// whole studies.
    /// </summary>
    private sealed class TurnaroundProjection
    {
        public Guid BranchId { get; init; }
        public string Modality { get; init; } = string.Empty;
        public Guid? Reporter { get; init; }
        public DateTime? Created { get; init; }
        public DateTime? Reported { get; init; }
        public DateTime? Verified { get; init; }
    }

    private enum Grouping
    {
        Modality,
        Branch,
        Reporter
    }
}
