using System;
using System.Collections.Generic;

namespace Melteria.Pacs;

/// <summary>
/// One user's bounded list of download requests.
/// </summary>
/// <remarks>
/// The list is capped at <see cref="MaxEntries"/>.
/// </remarks>
public class StudyDownloadIndexCacheItem
{
    /// <summary>
    /// The cap is a constant; the trimming to it happens where entries are added.
    /// </summary>
    public const int MaxEntries = 20;

    /// <summary>
    /// Prefixed with "index:" so it cannot collide with request keys, which are bare hex.
    /// </summary>
    public static string IndexKey(Guid userId) => $"index:{userId:N}";

    public List<Guid> RequestIds { get; set; } = new List<Guid>();
}
