// Stand-in for ABP packages that are not served (Settings, MultiTenancy, Security, Guids, Timing, Localization, Json, Caching, DistributedLocking): the pieces the program calls, doing the real work.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Json.SystemTextJson;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;

namespace Volo.Abp
{
    /// <summary>The base of every stand-in module: property injection, HTTP context, localization, memory cache.</summary>
    public class AbpFrameworkStubsModule : AbpModule
    {
        public override void PreConfigureServices(ServiceConfigurationContext context)
        {
            var registrars = context.Services.GetConventionalRegistrars();
            var index = registrars.FindIndex(r => r.GetType() == typeof(DefaultConventionalRegistrar));
            if (index >= 0) registrars[index] = new PropertyInjectingConventionalRegistrar();
        }

        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddHttpContextAccessor();
            context.Services.AddMemoryCache();
            context.Services.AddHttpClient();
            context.Services.AddSingleton<IStringLocalizerFactory, JsonStringLocalizerFactory>();
            context.Services.AddTransient(typeof(IStringLocalizer<>), typeof(StringLocalizer<>));
            context.Services.Configure<Volo.Abp.IdentityModel.AbpIdentityClientOptions>(o =>
                context.Services.GetConfiguration().GetSection("IdentityClients").Bind(o.IdentityClients));
        }
    }

    /// <summary>
    /// ABP's registrar, except that a class with a settable LazyServiceProvider property gets it set when it is
    /// created, which is what ABP's property injection does for its service base classes.
    /// </summary>
    public class PropertyInjectingConventionalRegistrar : DefaultConventionalRegistrar
    {
        protected override ServiceDescriptor CreateServiceDescriptor(Type implementationType, object? serviceKey, Type exposingServiceType,
            List<ServiceIdentifier> allExposingServiceTypes, ServiceLifetime lifeTime)
        {
            var descriptor = base.CreateServiceDescriptor(implementationType, serviceKey, exposingServiceType, allExposingServiceTypes, lifeTime);
            var property = implementationType.GetProperty("LazyServiceProvider");
            if (serviceKey != null || descriptor.ImplementationType == null || property?.SetMethod == null) return descriptor;
            return ServiceDescriptor.Describe(exposingServiceType, provider =>
            {
                var instance = ActivatorUtilities.CreateInstance(provider, implementationType);
                property.SetValue(instance, provider.GetRequiredService<IAbpLazyServiceProvider>());
                return instance;
            }, lifeTime);
        }
    }
}

namespace Volo.Abp.Settings
{
    public interface ISettingProvider
    {
        Task<string?> GetOrNullAsync(string name);
    }

    /// <summary>Settings are read from configuration, <c>Settings:{name}</c>.</summary>
    public class ConfigurationSettingProvider : ISettingProvider, ITransientDependency
    {
        private readonly IConfiguration _configuration;
        public ConfigurationSettingProvider(IConfiguration configuration) { _configuration = configuration; }
        /// <summary>
        /// Reads configuration only, so a name without a value gives null. ABP's provider first
        /// looks up a setting definition, throws for an undefined name, and also consults tenant,
        /// user and default values.
        /// </summary>
        public Task<string?> GetOrNullAsync(string name) => Task.FromResult(_configuration[$"Settings:{name}"]);
    }

    public static class SettingProviderExtensions
    {
        public static async Task<T> GetAsync<T>(this ISettingProvider settingProvider, string name, T defaultValue = default) where T : struct
        {
            var value = await settingProvider.GetOrNullAsync(name);
            // A blank value also falls back to defaultValue here, and a Guid T ends in an
            // InvalidCastException from Convert.ChangeType. ABP's version falls back only on null
            // and converts Guids.
            if (string.IsNullOrWhiteSpace(value)) return defaultValue;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return type.IsEnum ? (T)Enum.Parse(type, value, true) : (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public static async Task<bool> IsTrueAsync(this ISettingProvider settingProvider, string name) =>
            string.Equals(await settingProvider.GetOrNullAsync(name), "true", StringComparison.OrdinalIgnoreCase);
    }
}

namespace Volo.Abp.Security.Claims
{
    public static class AbpClaimTypes
    {
        /// <summary>
        /// Fixed JWT claim names here. In ABP these are settable static properties whose defaults,
        /// apart from TenantId, are the ClaimTypes URIs.
        /// </summary>
        public const string UserId = "sub";
        public const string TenantId = "tenantid";
        public const string Role = "role";
        public const string UserName = "name";
        public const string Name = "given_name";
        public const string SurName = "family_name";
    }

    public interface ICurrentPrincipalAccessor
    {
        ClaimsPrincipal? Principal { get; }
        IDisposable Change(ClaimsPrincipal principal);
    }

    /// <summary>The request's user, unless changed for the current async flow.</summary>
    public class HttpContextCurrentPrincipalAccessor : ICurrentPrincipalAccessor, ISingletonDependency
    {
        private static readonly AsyncLocal<ClaimsPrincipal?> Changed = new();
        private readonly IHttpContextAccessor _httpContextAccessor;
        public HttpContextCurrentPrincipalAccessor(IHttpContextAccessor httpContextAccessor) { _httpContextAccessor = httpContextAccessor; }

        public ClaimsPrincipal? Principal => Changed.Value ?? _httpContextAccessor.HttpContext?.User;

        public IDisposable Change(ClaimsPrincipal principal)
        {
            var before = Changed.Value;
            Changed.Value = principal;
            return new DisposeAction(() => Changed.Value = before);
        }
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        bool IsAuthenticated { get; }
        Guid? Id { get; }
        string? UserName { get; }
        string? Name { get; }
        string? SurName { get; }
        Guid? TenantId { get; }
        string[] Roles { get; }
        bool IsInRole(string roleName);
    }

    public class CurrentUser : ICurrentUser, ITransientDependency
    {
        private readonly ICurrentPrincipalAccessor _principalAccessor;
        public CurrentUser(ICurrentPrincipalAccessor principalAccessor) { _principalAccessor = principalAccessor; }

        private string? Claim(string type) => _principalAccessor.Principal?.FindFirst(type)?.Value;
        private static Guid? ToGuid(string? value) => Guid.TryParse(value, out var id) ? id : null;

        public bool IsAuthenticated => Id.HasValue;
        public Guid? Id => ToGuid(Claim(AbpClaimTypes.UserId));
        public string? UserName => Claim(AbpClaimTypes.UserName);
        /// <summary>
        /// Falls back to UserName when there is no given-name claim, unlike ABP's CurrentUser.Name,
        /// which returns only the claim.
        /// </summary>
        public string? Name => Claim(AbpClaimTypes.Name) ?? UserName;
        public string? SurName => Claim(AbpClaimTypes.SurName);
        public Guid? TenantId => ToGuid(Claim(AbpClaimTypes.TenantId));
        public string[] Roles => _principalAccessor.Principal?.FindAll(AbpClaimTypes.Role).Select(c => c.Value).ToArray() ?? [];
        public bool IsInRole(string roleName) => Roles.Contains(roleName);
    }

    public static class CurrentUserExtensions
    {
        public static Guid GetId(this ICurrentUser currentUser) => currentUser.Id ?? throw new AbpException("The current user is not signed in.");
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant { Guid? TenantId { get; } }

    public class BasicTenantInfo
    {
        public Guid? TenantId { get; }
        public string? Name { get; }
        public BasicTenantInfo(Guid? tenantId, string? name = null) { TenantId = tenantId; Name = name; }
    }

    public interface ICurrentTenantAccessor { BasicTenantInfo? Current { get; set; } }

    public class AsyncLocalCurrentTenantAccessor : ICurrentTenantAccessor, ISingletonDependency
    {
        private static readonly AsyncLocal<BasicTenantInfo?> Value = new();
        public BasicTenantInfo? Current { get => Value.Value; set => Value.Value = value; }
    }

    public interface ICurrentTenant
    {
        bool IsAvailable { get; }
        Guid? Id { get; }
        string? Name { get; }
        IDisposable Change(Guid? id, string? name = null);
    }

    /// <summary>The tenant set by <see cref="Change"/>, else the signed-in user's tenant claim.</summary>
    public class CurrentTenant : ICurrentTenant, ITransientDependency
    {
        private readonly ICurrentTenantAccessor _accessor;
        private readonly ICurrentPrincipalAccessor _principalAccessor;

        public CurrentTenant(ICurrentTenantAccessor accessor, ICurrentPrincipalAccessor principalAccessor)
        {
            _accessor = accessor;
            _principalAccessor = principalAccessor;
        }

        /// <summary>
        /// Falls back to the principal's tenant claim. ABP's CurrentTenant reads only the accessor,
        /// which its multi-tenancy middleware fills from the resolved tenant.
        /// </summary>
        public Guid? Id => _accessor.Current != null
            ? _accessor.Current.TenantId
            : Guid.TryParse(_principalAccessor.Principal?.FindFirst(AbpClaimTypes.TenantId)?.Value, out var id) ? id : null;

        public string? Name => _accessor.Current?.Name;
        public bool IsAvailable => Id.HasValue;

        public IDisposable Change(Guid? id, string? name = null)
        {
            var before = _accessor.Current;
            _accessor.Current = new BasicTenantInfo(id, name);
            return new DisposeAction(() => _accessor.Current = before);
        }
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator { Guid Create(); }
    /// <summary>
    /// Always a version 7 GUID. ABP's generator lays out its time-ordered bytes by the configured
    /// sequential GUID type.
    /// </summary>
    public class SequentialGuidGenerator : IGuidGenerator, ISingletonDependency { public Guid Create() => Guid.CreateVersion7(); }
}

namespace Volo.Abp.Timing
{
    public interface IClock { DateTime Now { get; } }
    public class Clock : IClock, ISingletonDependency { public DateTime Now => DateTime.Now; }
}

namespace Volo.Abp.Localization
{
    public class LanguageInfo
    {
        public string CultureName { get; }
        public string UiCultureName { get; }
        public string DisplayName { get; }
        public LanguageInfo(string cultureName, string uiCultureName, string displayName)
        {
            CultureName = cultureName;
            UiCultureName = uiCultureName;
            DisplayName = displayName;
        }
    }

    public class AbpLocalizationOptions
    {
        public List<LanguageInfo> Languages { get; } = new();
    }

    /// <summary>
    /// Texts of a resource class <c>XResource</c> come from the JSON files embedded in its assembly under
    /// <c>Localization/X/{culture}.json</c> (<c>{"culture": "en", "texts": {"key": "text"}}</c>); English is the fallback.
    /// </summary>
    public class JsonStringLocalizerFactory : IStringLocalizerFactory
    {
        private readonly ConcurrentDictionary<Type, JsonStringLocalizer> _localizers = new();
        public IStringLocalizer Create(Type resourceSource) => _localizers.GetOrAdd(resourceSource, t => new JsonStringLocalizer(t));
        public IStringLocalizer Create(string baseName, string location) => throw new NotSupportedException();
    }

    public class JsonStringLocalizer : IStringLocalizer
    {
        private readonly Dictionary<string, Dictionary<string, string>> _texts = new(StringComparer.OrdinalIgnoreCase);

        public JsonStringLocalizer(Type resource)
        {
            var folder = $".Localization.{resource.Name.RemovePostFix("Resource")}.";
            foreach (var name in resource.Assembly.GetManifestResourceNames().Where(n => n.Contains(folder) && n.EndsWith(".json")))
            {
                using var stream = resource.Assembly.GetManifestResourceStream(name)!;
                using var document = JsonDocument.Parse(stream);
                var culture = document.RootElement.GetProperty("culture").GetString()!;
                _texts[culture] = document.RootElement.GetProperty("texts").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()!);
            }
        }

        private string? Find(string name)
        {
            for (var culture = CultureInfo.CurrentUICulture; !string.IsNullOrEmpty(culture.Name); culture = culture.Parent)
            {
                if (_texts.TryGetValue(culture.Name, out var texts) && texts.TryGetValue(name, out var text)) return text;
            }
            return _texts.TryGetValue("en", out var english) && english.TryGetValue(name, out var fallback) ? fallback : null;
        }

        public LocalizedString this[string name] => new(name, Find(name) ?? name, Find(name) == null);
        public LocalizedString this[string name, params object[] arguments] => new(name, string.Format(Find(name) ?? name, arguments), Find(name) == null);
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) =>
            (_texts.GetValueOrDefault(CultureInfo.CurrentUICulture.Name) ?? _texts.GetValueOrDefault("en") ?? new()).Select(t => new LocalizedString(t.Key, t.Value));
    }
}

namespace Volo.Abp.Json.SystemTextJson
{
    public class AbpSystemTextJsonSerializerOptions
    {
        public JsonSerializerOptions JsonSerializerOptions { get; } = new(JsonSerializerDefaults.Web);
    }
}

namespace Volo.Abp.DistributedLocking
{
    public class AbpDistributedLockOptions
    {
        public string KeyPrefix { get; set; } = "";
    }
}

namespace Volo.Abp.Caching
{
    public interface IDistributedCache<TCacheItem> where TCacheItem : class
    {
        Task<TCacheItem?> GetAsync(string key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default);
        Task SetAsync(string key, TCacheItem value, DistributedCacheEntryOptions? options = null, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default);
        Task RemoveAsync(string key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default);
    }

    /// <summary>A typed cache over the process's memory cache, its items stored as JSON under a tenant-scoped key.</summary>
    public class DistributedCache<TCacheItem> : IDistributedCache<TCacheItem> where TCacheItem : class
    {
        /// <summary>
        /// Entries live in this process's IMemoryCache, so other processes never see them, unlike
        /// ABP's cache, which stores through the registered IDistributedCache.
        /// </summary>
        private readonly IMemoryCache _cache;
        private readonly ICurrentTenant _currentTenant;
        private readonly JsonSerializerOptions _jsonOptions;

        public DistributedCache(IMemoryCache cache, ICurrentTenant currentTenant, IOptions<AbpSystemTextJsonSerializerOptions> jsonOptions)
        {
            _cache = cache;
            _currentTenant = currentTenant;
            _jsonOptions = jsonOptions.Value.JsonSerializerOptions;
        }

        private string Normalize(string key) => $"t:{_currentTenant.Id},c:{typeof(TCacheItem).FullName},k:{key}";

        /// <summary>
        /// hideErrors, considerUow and token are accepted but ignored by every member here. ABP's
        /// cache logs and swallows store errors by default and can defer writes to the unit of
        /// work.
        /// </summary>
        public Task<TCacheItem?> GetAsync(string key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default) =>
            Task.FromResult(_cache.TryGetValue(Normalize(key), out string? json) && json != null ? JsonSerializer.Deserialize<TCacheItem>(json, _jsonOptions) : null);

        public Task SetAsync(string key, TCacheItem value, DistributedCacheEntryOptions? options = null, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default)
        {
            // With no options an entry expires 20 minutes after it is set, whereas ABP's default
            // entry options use a 20-minute sliding expiration.
            var entry = new MemoryCacheEntryOptions
            {
                AbsoluteExpiration = options?.AbsoluteExpiration,
                AbsoluteExpirationRelativeToNow = options?.AbsoluteExpirationRelativeToNow ?? (options?.AbsoluteExpiration == null ? TimeSpan.FromMinutes(20) : null),
                SlidingExpiration = options?.SlidingExpiration
            };
            _cache.Set(Normalize(key), JsonSerializer.Serialize(value, _jsonOptions), entry);
            return Task.CompletedTask;
        }

        public Task RemoveAsync(string key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default)
        {
            _cache.Remove(Normalize(key));
            return Task.CompletedTask;
        }
    }

    [DependsOn(typeof(AbpFrameworkStubsModule))]
    public class AbpCachingModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context) =>
            context.Services.AddSingleton(typeof(IDistributedCache<>), typeof(DistributedCache<>));
    }
}

namespace Volo.Abp.Security.Encryption
{
    /// <summary>Only handed to the S3 client factory; none of its members is called.</summary>
    public interface IStringEncryptionService { }
    public class StringEncryptionService : IStringEncryptionService, ITransientDependency { }
}
