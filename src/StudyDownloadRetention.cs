using System;
using System.IO;

namespace Melteria.Pacs;

/// <summary>
/// How long a finished download survives, and where its bytes wait.
///
/// The spool files are aged out by StudyDownloadSpoolSweeper on the
/// same default window.
/// </summary>
public static class StudyDownloadRetention
{
    /// <summary>
    /// 120 minutes, that is two hours.
    /// </summary>
    public const int DefaultMinutes = 120;

    public static TimeSpan Window { get; } = TimeSpan.FromMinutes(DefaultMinutes);

    /// <summary>
    /// A fixed directory the sweeper can walk without asking the cache what
    /// it holds. File modification time is the sweeper's only clock.
    /// </summary>
    public static string SpoolDirectory =>
        Path.Combine(Path.GetTempPath(), "pacs-study-downloads");

    /// <summary>
    /// One file per request, named by the request id, so a repeat download overwrites rather than
    /// accumulates.
    /// </summary>
    public static string SpoolPathFor(Guid requestId) =>
        Path.Combine(SpoolDirectory, $"{requestId:N}.zip");
}
