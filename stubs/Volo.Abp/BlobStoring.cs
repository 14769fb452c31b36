// Stand-in for ABP's Volo.Abp.BlobStoring, .FileSystem, .Aws and .Azure (not served): named blob containers configured per provider.
using Amazon.S3;
using Volo.Abp.BlobStoring.Aws;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Security.Encryption;

namespace Volo.Abp.BlobStoring
{
    public class BlobContainerConfiguration
    {
        /// <summary>The provider's own configuration object (file system, AWS or Azure).</summary>
        public object? ProviderConfiguration { get; set; }
    }

    public class BlobContainerConfigurations
    {
        public Dictionary<string, BlobContainerConfiguration> ByName { get; } = new();

        public BlobContainerConfigurations Configure(string name, Action<BlobContainerConfiguration> configureAction)
        {
            if (!ByName.TryGetValue(name, out var configuration)) ByName[name] = configuration = new BlobContainerConfiguration();
            configureAction(configuration);
            return this;
        }
    }

    public class AbpBlobStoringOptions
    {
        public BlobContainerConfigurations Containers { get; } = new();
    }

    [DependsOn(typeof(AbpFrameworkStubsModule))]
    public class AbpBlobStoringModule : AbpModule { }
}

namespace Volo.Abp.BlobStoring.FileSystem
{
    public class FileSystemBlobProviderConfiguration
    {
        public string BasePath { get; set; } = "";
    }

    public static class FileSystemBlobContainerConfigurationExtensions
    {
        public static BlobContainerConfiguration UseFileSystem(this BlobContainerConfiguration containerConfiguration, Action<FileSystemBlobProviderConfiguration> configureAction)
        {
            var configuration = new FileSystemBlobProviderConfiguration();
            configureAction(configuration);
            containerConfiguration.ProviderConfiguration = configuration;
            return containerConfiguration;
        }
    }

    [DependsOn(typeof(AbpBlobStoringModule))]
    public class AbpBlobStoringFileSystemModule : AbpModule { }
}

namespace Volo.Abp.BlobStoring.Azure
{
    public class AzureBlobProviderConfiguration
    {
        public string ConnectionString { get; set; } = "";
        public string ContainerName { get; set; } = "";
        public bool CreateContainerIfNotExists { get; set; }
    }

    public static class AzureBlobContainerConfigurationExtensions
    {
        public static BlobContainerConfiguration UseAzure(this BlobContainerConfiguration containerConfiguration, Action<AzureBlobProviderConfiguration> configureAction)
        {
            var configuration = new AzureBlobProviderConfiguration();
            configureAction(configuration);
            containerConfiguration.ProviderConfiguration = configuration;
            return containerConfiguration;
        }
    }

    [DependsOn(typeof(AbpBlobStoringModule))]
    public class AbpBlobStoringAzureModule : AbpModule { }
}

namespace Volo.Abp.BlobStoring.Aws
{
    public class AwsBlobProviderConfiguration
    {
        public string ContainerName { get; set; } = "";
        public string AccessKeyId { get; set; } = "";
        public string SecretAccessKey { get; set; } = "";
        public bool UseCredentials { get; set; }
        public bool UseTemporaryCredentials { get; set; }
        public bool UseTemporaryFederatedCredentials { get; set; }
        public string ProfileName { get; set; } = "";
        public string ProfilesLocation { get; set; } = "";
        public string Region { get; set; } = "";
        public string Name { get; set; } = "";
        public string Policy { get; set; } = "";
        public int DurationSeconds { get; set; }
        public bool CreateContainerIfNotExists { get; set; }
    }

    public static class AwsBlobContainerConfigurationExtensions
    {
        public static BlobContainerConfiguration UseAws(this BlobContainerConfiguration containerConfiguration, Action<AwsBlobProviderConfiguration> configureAction)
        {
            var configuration = new AwsBlobProviderConfiguration();
            configureAction(configuration);
            containerConfiguration.ProviderConfiguration = configuration;
            return containerConfiguration;
        }
    }

    public class AwsTemporaryCredentialsCacheItem
    {
        public string AccessKeyId { get; set; } = "";
        public string SecretAccessKey { get; set; } = "";
        public string SessionToken { get; set; } = "";
    }

    public interface IAmazonS3ClientFactory
    {
        Task<AmazonS3Client> GetAmazonS3Client(AwsBlobProviderConfiguration configuration);
    }

    /// <summary>Builds a client from the configured static keys and region; temporary credentials are not supported here.</summary>
    public class DefaultAmazonS3ClientFactory : IAmazonS3ClientFactory, ITransientDependency
    {
        protected IDistributedCache<AwsTemporaryCredentialsCacheItem> Cache { get; }
        protected IStringEncryptionService StringEncryptionService { get; }

        public DefaultAmazonS3ClientFactory(IDistributedCache<AwsTemporaryCredentialsCacheItem> cache, IStringEncryptionService stringEncryptionService)
        {
            Cache = cache;
            StringEncryptionService = stringEncryptionService;
        }

        /// <summary>
        /// Only the access keys and Region are read here. UseCredentials, the profile settings and
        /// the temporary-credential fields are ignored, and Cache and StringEncryptionService are
        /// never used. ABP's factory chooses profile, static or temporary credentials by these
        /// flags and caches the temporary ones in encrypted form.
        /// </summary>
        public virtual Task<AmazonS3Client> GetAmazonS3Client(AwsBlobProviderConfiguration configuration) =>
            Task.FromResult(new AmazonS3Client(configuration.AccessKeyId, configuration.SecretAccessKey,
                Amazon.RegionEndpoint.GetBySystemName(configuration.Region)));
    }

    [DependsOn(typeof(AbpBlobStoringModule), typeof(AbpCachingModule))]
    public class AbpBlobStoringAwsModule : AbpModule { }
}
