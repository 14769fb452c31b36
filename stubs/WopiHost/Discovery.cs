// Stand-in for the WopiHost.Discovery and WopiHost.CloudStorageProvider packages (not served): WOPI client discovery.
using System.Xml.Linq;
using Volo.Abp;
using Volo.Abp.Modularity;

namespace WopiHost.CloudStorageProvider
{
    [DependsOn(typeof(AbpFrameworkStubsModule))]
    public class CloudStorageProviderModule : AbpModule { }
}

namespace WopiHost.Discovery
{
    public class DiscoveryOptions
    {
        public string NetZone { get; set; } = "external-https";
        public int RefreshInterval { get; set; } = 12;
    }

    public interface IDiscoveryFileProvider
    {
        Task<XElement> GetDiscoveryXmlAsync();
    }

    /// <summary>Fetches the discovery XML from the WOPI client (<c>hosting/discovery</c> under the client's address).</summary>
    public class HttpDiscoveryFileProvider : IDiscoveryFileProvider
    {
        private readonly HttpClient _httpClient;
        public HttpDiscoveryFileProvider(HttpClient httpClient) { _httpClient = httpClient; }

        public async Task<XElement> GetDiscoveryXmlAsync() =>
            XElement.Parse(await _httpClient.GetStringAsync("hosting/discovery"));
    }

    public interface IDiscoverer { }

    public class WopiDiscoverer : IDiscoverer
    {
        protected IDiscoveryFileProvider DiscoveryFileProvider { get; }
        protected DiscoveryOptions Options { get; }

        public WopiDiscoverer(IDiscoveryFileProvider discoveryFileProvider, DiscoveryOptions options)
        {
            DiscoveryFileProvider = discoveryFileProvider;
            Options = options;
        }
    }
}
