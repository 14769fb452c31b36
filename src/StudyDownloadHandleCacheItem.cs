using System;

namespace Melteria.Pacs;

/// <summary>
/// The cache record behind a download handle.
/// </summary>
/// <remarks>
/// A record rather than a bare string so the generic cache contract has a
/// concrete type to bind; only the request id is carried.
/// </remarks>
public class StudyDownloadHandleCacheItem
{
    /// <summary>
    /// Only the id is stored; the full request lives under its own key.
    /// </summary>
    public Guid RequestId { get; set; }
}
