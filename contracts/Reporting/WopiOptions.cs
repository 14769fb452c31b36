namespace Melteria.Pacs.Reporting;

/// <summary>Bound from Wopi:Urls.</summary>
public class WopiOptions
{
    /// <summary>This host's address as the WOPI client calls it back.</summary>
    public Uri HostUrl { get; set; }
}
