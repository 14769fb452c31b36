/*
 * Registers the application layer's services in ConfigureServices: AutoMapper profiles, the
 * mediator with ReadOnlyModePipelineBehavior, the Gotenberg client, a JSON converter, blob
 * containers, WOPI discovery, option bindings, HTTP and Refit clients, a distributed-lock prefix
 * and UI languages. Most values come from configuration sections read once at startup, while the
 * IOrthancClient base address comes from a setting read each time that client is built. A blob
 * container is configured only for a section whose Enabled flag is true.
 */
using Dignite.Abp.Notifications;
using Gotenberg.Sharp.API.Client.Domain.Settings;
using Gotenberg.Sharp.API.Client.Extensions;
using Mediator;
using Melteria.Pacs.AiValidation;
using Melteria.Pacs.Ai;
using Melteria.Pacs.ChangeTrigger;
using Melteria.Pacs.Localization;
using Melteria.Pacs.Pipelines;
using Melteria.Pacs.Reporting;
using Melteria.Pacs.Replication;
using Melteria.Shared;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Refit;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using Volo.Abp;
using Volo.Abp.Application;
using Volo.Abp.AutoMapper;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.BlobStoring;
using Volo.Abp.BlobStoring.Aws;
using Volo.Abp.BlobStoring.Azure;
using Volo.Abp.BlobStoring.FileSystem;
using Volo.Abp.DistributedLocking;
using Volo.Abp.EventBus.RabbitMq;
using Volo.Abp.Localization;
using Volo.Abp.Json.SystemTextJson;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Threading;
using WopiHost.CloudStorageProvider;
using WopiHost.Discovery;
using Melteria.Pacs.Pacs;
using Volo.Abp.Settings;
using Melteria.Shared.StorageProvider;

namespace Melteria.Pacs;

/// <summary>
/// ABP configures the listed modules before this one, so their services and options already exist
/// when ConfigureServices runs here.
/// </summary>
[DependsOn(
    typeof(sharedApplicationModule),
    typeof(PacsDomainModule),
    typeof(PacsApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpBackgroundWorkersModule),
    typeof(AbpBlobStoringAzureModule),
    typeof(AbpBlobStoringAwsModule),
    typeof(AbpBlobStoringFileSystemModule),
    typeof(CloudStorageProviderModule),
    typeof(AbpEventBusRabbitMqModule),
    typeof(AbpBackgroundJobsAbstractionsModule),
    typeof(AbpAutoMapperModule),
   typeof(DigniteAbpNotificationsModule)
    )]
public class PacsApplicationModule : AbpModule
{
    /// <summary>
    /// Only defers to the base class; no startup work is added here.
    /// </summary>
    public override async Task OnApplicationInitializationAsync(
        ApplicationInitializationContext context)
    {
        await base.OnApplicationInitializationAsync(context);
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAutoMapperObjectMapper<PacsApplicationModule>();

        var configuration = context.Services.GetConfiguration();
        var azureBlobStorageConfig = configuration.GetSection("AzureBlobStorage");
        var awsBlobStorageConfig = configuration.GetSection("AwsBlobStorage");

        Configure<AbpAutoMapperOptions>(options =>
          {
              // The true argument makes ABP validate the AutoMapper profiles found in this
              // module's assembly.
              options.AddMaps<PacsApplicationModule>(true);
          });

        context.Services.AddMediator(options =>
        {
            // Choose your default service lifetime for Handlers
            options.ServiceLifetime = ServiceLifetime.Transient;
        });

        // Add required services for Gotenberg.Sharp.API.Client.
        context.Services.AddOptions<GotenbergSharpClientOptions>()
            .Bind(configuration.GetSection("GotenbergSharpClient"));
        context.Services.AddGotenbergSharpClient();

        // Registered as an open generic, so the mediator wraps each request/response type pair in
        // this behavior, with a new instance per resolution.
        context.Services.AddTransient(typeof(IPipelineBehavior<,>), typeof(ReadOnlyModePipelineBehavior<,>));

        Configure<AbpSystemTextJsonSerializerOptions>(options =>
        {
            // Adds BranchJsonConverter to ABP's System.Text.Json options, so ABP's serializer uses
            // it for the types it handles.
            options.JsonSerializerOptions.Converters.Add(new BranchJsonConverter());
        });

        // GetValue<bool> yields false when the key or section is missing, so an absent section
        // leaves the Azure container unconfigured.
        if (azureBlobStorageConfig.GetValue<bool>("Enabled"))
        {
            Configure<AbpBlobStoringOptions>(options =>
            {
                // Blob containers are picked by name, so callers must use exactly "Azure", "AWS"
                // or "Local" to reach these providers.
                options.Containers.Configure("Azure", container =>
                {
                    container.UseAzure(azure =>
                    {
                        azure.ConnectionString = azureBlobStorageConfig.GetValue<string>("ConnectionString");
                        azure.ContainerName = azureBlobStorageConfig.GetValue<string>("ContainerName");
                        // Lets the provider create the container when it does not exist yet.
                        azure.CreateContainerIfNotExists = true;
                    });
                });
            });
        }



        if (awsBlobStorageConfig.GetValue<bool>("Enabled"))
        {
            Configure<AbpBlobStoringOptions>(options =>
            {
                options.Containers.Configure("AWS", container =>
                {
                    container.UseAws(Aws =>
                    {
                        Aws.ContainerName = awsBlobStorageConfig.GetValue<string>("ContainerName");
                        Aws.AccessKeyId = awsBlobStorageConfig.GetValue<string>("AccessKeyId");
                        Aws.SecretAccessKey = awsBlobStorageConfig.GetValue<string>("SecretAccessKey");
                        Aws.UseCredentials = awsBlobStorageConfig.GetValue<bool>("UseCredentials");
                        Aws.UseTemporaryCredentials = awsBlobStorageConfig.GetValue<bool>("UseTemporaryCredentials");
                        Aws.UseTemporaryFederatedCredentials = awsBlobStorageConfig.GetValue<bool>("UseTemporaryFederatedCredentials");
                        Aws.ProfileName = awsBlobStorageConfig.GetValue<string>("ProfileName");
                        Aws.ProfilesLocation = awsBlobStorageConfig.GetValue<string>("ProfilesLocation");
                        Aws.Region = awsBlobStorageConfig.GetValue<string>("Region");
                        Aws.Name = awsBlobStorageConfig.GetValue<string>("Name");
                        Aws.Policy = awsBlobStorageConfig.GetValue<string>("Policy");
                        // A missing DurationSeconds key reads as 0.
                        Aws.DurationSeconds = awsBlobStorageConfig.GetValue<int>("DurationSeconds");

                        Aws.CreateContainerIfNotExists = true;
                    });
                });
            });
        }

        var localBlobStorageConfig = configuration.GetSection("LocalBlobStorage");
        if (localBlobStorageConfig.GetValue<bool>("Enabled"))
        {
            Configure<AbpBlobStoringOptions>(options =>
            {
                options.Containers.Configure("Local", container =>
                {
                    container.UseFileSystem(fileSystem =>
                    {
                        fileSystem.BasePath = localBlobStorageConfig.GetValue<string>("BasePath");
                    });
                });
            });
        }

        context.Services.AddSingleton<IDiscoverer, WopiDiscoverer>();
        // Get returns null when the Wopi:Urls section is absent; the result is registered as a
        // singleton instance.
        var wopiOptions = configuration.GetSection("Wopi:Urls").Get<WopiOptions>();

        context.Services.AddSingleton(wopiOptions);

        var discoveryOptions = configuration.GetSection("Wopi:Discovery").Get<DiscoveryOptions>();

        context.Services.AddSingleton(discoveryOptions);


        context.Services.AddHttpClient<IDiscoveryFileProvider, HttpDiscoveryFileProvider>(client =>
        {
            // This runs when a client is created, not at startup; a missing Wopi:Urls:ClientUrl
            // key then makes new Uri throw.
            client.BaseAddress = new Uri(configuration["Wopi:Urls:ClientUrl"]);
        });

        // Register the Discoverer
        context.Services.AddSingleton<IDiscoverer, WopiDiscoverer>();


        // Consumers of IOptions<PeerSiteOptions> get the PeerSite section's values bound on first
        // access.
        context.Services.Configure<PeerSiteOptions>(configuration.GetSection("PeerSite"));

        context.Services.Configure<ChestXrayAiOptions>(configuration.GetSection("ChestXrayAi"));

        context.Services.Configure<Security.ServiceAccessTokenOptions>(configuration.GetSection("ServiceAccessToken"));
        // Transient, so each resolution gets a new token provider.
        context.Services.AddTransient<Security.IUserAccessTokenProvider, Security.ServiceAccessTokenProvider>();

        context.Services.AddHttpClient<PeerSiteReportDocxClient>();

        context.Services.AddHttpClient<AiReportValidatorClient>();

        // Named clients keyed by the classes' HttpClientName constants, so those classes must
        // request clients under the same names.
        context.Services.AddHttpClient(BranchOrthancClientFactory.HttpClientName);

        context.Services.AddHttpClient(StudyArchiveJobClient.HttpClientName);


        context.Services.AddRefitClient<IOrthancClient>(provider =>
        {
            // Default RefitSettings; no custom serializer or settings are set here.
            return new RefitSettings();
        }).ConfigureHttpClient((provider, client) =>
        {
            // If the setting is missing, url stays empty and new Uri(string.Empty) below throws
            // UriFormatException.
            string url = string.Empty;
            // A new scope is created so the logger, tenant accessor and setting provider are
            // resolved and disposed within it.
            using (var scope = provider.GetRequiredService<IServiceScopeFactory>().CreateScope())
            {
                // ConfigureHttpClient has no async overload, so the setting is read synchronously here.
                AsyncHelper.RunSync(async () =>
                {
                    var logger = scope.ServiceProvider.GetRequiredService<ILogger<IOrthancClient>>();
                    var currentTenantAccessor = scope.ServiceProvider.GetRequiredService<ICurrentTenantAccessor>();
                    // Logs the tenant in effect, which decides whose Pacs.PacsEngineUrl value the
                    // setting provider returns, so different tenants can reach different engines.
                    logger.LogInformation($"************************************CurrentTenant is :{currentTenantAccessor.Current?.TenantId}");
                    var settingProvider = scope.ServiceProvider.GetRequiredService<ISettingProvider>();
                    url = await settingProvider.GetOrNullAsync("Pacs.PacsEngineUrl").ConfigureAwait(false) ?? string.Empty;
                    logger.LogInformation("************************************Url is :" + url);
                });
            };

            client.BaseAddress = new Uri(url);
            // Three minutes replaces HttpClient's default 100-second timeout, allowing longer
            // calls to the engine.
            client.Timeout = TimeSpan.FromMinutes(3);
        })
        .AddHttpMessageHandler<RefitCustomHttpMessageHandler>();

        Configure<AbpDistributedLockOptions>(options =>
        {
            // Every distributed lock name gets the PacsApi prefix, keeping these locks apart from
            // other applications sharing the lock store.
            options.KeyPrefix = "PacsApi";
        });


        Configure<AbpLocalizationOptions>(options =>
        {
            var languagesToAdd = new[]
            {
            new LanguageInfo("ar", "ar", "العربية"),
            new LanguageInfo("en", "en", "English")
            };

            foreach (var language in languagesToAdd)
            {
                // Adds a language only when no existing entry has the same culture name; for
                // example, if another module already added "en", only "ar" is appended.
                if (options.Languages.All(l => l.CultureName != language.CultureName))
                {
                    options.Languages.Add(language);
                }
            }
        });


    }


}
