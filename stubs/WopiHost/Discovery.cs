// Stand-in for the WopiHost.Discovery, WopiHost.Url and WopiHost.CloudStorageProvider packages (not served): WOPI client discovery and editor URLs.
using System.Text.RegularExpressions;
using System.Xml.Linq;
using WopiHost.Discovery.Enumerations;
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

    public interface IDiscoverer
    {
        /// <summary>The address template (urlsrc) of the client's action on files of the extension, or null.</summary>
        Task<string?> GetUrlTemplateAsync(string extension, WopiActionEnum action);

        /// <summary>The icon of the client's application for files of the extension, or null.</summary>
        Task<Uri?> GetApplicationFavIconAsync(string extension);
    }

    /// <summary>Reads the client's discovery XML, within the net zone of <see cref="DiscoveryOptions.NetZone"/>.</summary>
    public class WopiDiscoverer : IDiscoverer
    {
        protected IDiscoveryFileProvider DiscoveryFileProvider { get; }
        protected DiscoveryOptions Options { get; }

        public WopiDiscoverer(IDiscoveryFileProvider discoveryFileProvider, DiscoveryOptions options)
        {
            DiscoveryFileProvider = discoveryFileProvider;
            Options = options;
        }

        public async Task<string?> GetUrlTemplateAsync(string extension, WopiActionEnum action) =>
            (await GetActionsAsync(extension)).FirstOrDefault(a => string.Equals((string?)a.Attribute("name"), action.ToString(), StringComparison.OrdinalIgnoreCase))
                ?.Attribute("urlsrc")?.Value;

        public async Task<Uri?> GetApplicationFavIconAsync(string extension) =>
            (await GetActionsAsync(extension)).Select(a => a.Parent?.Attribute("favIconUrl")?.Value).FirstOrDefault(v => v != null) is { } icon ? new Uri(icon) : null;

        private async Task<IEnumerable<XElement>> GetActionsAsync(string extension)
        {
            var xml = await DiscoveryFileProvider.GetDiscoveryXmlAsync();
            return xml.Elements("net-zone")
                .Where(z => string.Equals((string?)z.Attribute("name"), Options.NetZone, StringComparison.OrdinalIgnoreCase))
                .Elements("app").Elements("action")
                .Where(a => string.Equals((string?)a.Attribute("ext"), extension, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }
}

namespace WopiHost.Discovery.Enumerations
{
    public enum WopiActionEnum
    {
        View,
        Edit,
        EditNew,
        Embedview
    }
}

namespace WopiHost.Url
{
    using System.Globalization;
    using WopiHost.Discovery;

    public class WopiUrlSettings
    {
        /// <summary>The user interface's language, for the UI_LLCC placeholder.</summary>
        public CultureInfo? UiLlcc { get; set; }
    }

    /// <summary>Builds the address that opens a file in the WOPI client: the action's urlsrc with its placeholders filled, then WOPISrc.</summary>
    public class WopiUrlBuilder
    {
        private static readonly Regex Placeholder = new("<(?<name>[^=<>]+)=(?<value>[A-Z_]+)&?>", RegexOptions.Compiled);
        private readonly IDiscoverer _discoverer;
        private readonly WopiUrlSettings _settings;

        public WopiUrlBuilder(IDiscoverer discoverer, WopiUrlSettings settings)
        {
            _discoverer = discoverer;
            _settings = settings;
        }

        public async Task<string?> GetFileUrlAsync(string extension, Uri wopiFileUrl, WopiActionEnum action)
        {
            var template = await _discoverer.GetUrlTemplateAsync(extension, action);
            if (template == null)
            {
                return null;
            }

            var url = Placeholder.Replace(template, m => m.Groups["value"].Value == "UI_LLCC" && _settings.UiLlcc != null
                ? $"{m.Groups["name"].Value}={_settings.UiLlcc.Name}&"
                : string.Empty).TrimEnd('&', '?');
            return url + (url.Contains('?') ? "&" : "?") + "WOPISrc=" + Uri.EscapeDataString(wopiFileUrl.ToString());
        }
    }
}
