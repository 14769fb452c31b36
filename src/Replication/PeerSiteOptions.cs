/*
 * Peer-site connection settings, usable only when both URL and key are non-blank.
 */
namespace Melteria.Pacs.Replication;

public class PeerSiteOptions
{
    public string BaseUrl { get; set; }

    public string ApiKey { get; set; }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(ApiKey);

    public int TimeoutSeconds { get; set; } = 10;
}
