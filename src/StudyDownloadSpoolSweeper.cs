using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Settings;

namespace Melteria.Pacs;

/// <summary>
/// Deletes spooled archives older than the retention window, keyed off the
/// file's own modification time rather than anything a cache happens to
/// contain.
/// </summary>
/// <remarks>
/// It deliberately does not consult request state.
/// </remarks>
public class StudyDownloadSpoolSweeper : IStudyDownloadSpoolSweeper, ITransientDependency
{
    private readonly ISettingProvider _settingProvider;
    private readonly ILogger<StudyDownloadSpoolSweeper> _logger;

    public StudyDownloadSpoolSweeper(
        ISettingProvider settingProvider,
        ILogger<StudyDownloadSpoolSweeper> logger)
    {
        _settingProvider = settingProvider;
        _logger = logger;
    }

    public async Task SweepAsync()
    {
        var directory = StudyDownloadRetention.SpoolDirectory;
        // No directory means nothing has been spooled yet; this is not an error.
        if (!Directory.Exists(directory))
        {
            return;
        }

        var now = DateTime.UtcNow;
        var retention = await ResolveRetentionAsync().ConfigureAwait(false);
        // With the default 120 minutes, a sweep at 14:00 UTC deletes files last written before
        // 12:00 UTC.
        var cutoff = now.AddMinutes(-retention);

        foreach (var file in Directory.EnumerateFiles(directory))
        {
            try
            {
                // UTC on both sides keeps the comparison free of local time zone shifts.
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                {
                    // A file still being written keeps a fresh write time, so an active copy is
                    // not removed mid-transfer.
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                // Not fatal: the next pass revisits the file.
                _logger.LogWarning(ex, "Could not delete expired spool {Path}", file);
            }
        }
    }

    private async Task<int> ResolveRetentionAsync()
    {
        // An unset, malformed or non-positive value falls back to the default.
        var raw = await _settingProvider.GetOrNullAsync("Pacs.AsyncStudyDownloadRetentionMinutes")
            .ConfigureAwait(false);

        // Example: "0", "-5" or "abc" all give 120.
        return int.TryParse(raw, out var minutes) && minutes > 0
            ? minutes
            : StudyDownloadRetention.DefaultMinutes;
    }
}
