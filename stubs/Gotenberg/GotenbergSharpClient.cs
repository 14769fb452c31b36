// Stand-in for the Gotenberg.Sharp.API.Client package (not served): its options and registration.
using Gotenberg.Sharp.API.Client;

namespace Gotenberg.Sharp.API.Client.Domain.Settings
{
    public class GotenbergSharpClientOptions
    {
        public Uri? ServiceUrl { get; set; }
        public TimeSpan TimeOut { get; set; } = TimeSpan.FromMinutes(3);
    }
}

namespace Gotenberg.Sharp.API.Client
{
    public class GotenbergSharpClient { }
}

namespace Gotenberg.Sharp.API.Client.Extensions
{
    using Microsoft.Extensions.DependencyInjection;

    public static class GotenbergServiceCollectionExtensions
    {
        public static IServiceCollection AddGotenbergSharpClient(this IServiceCollection services) =>
            services.AddTransient<GotenbergSharpClient>();
    }
}
