// Stand-in for ABP's blob-storing providers (not served): containers on the file system, and on S3 (AWSSDK.S3) and
// Azure (Azure.Storage.Blobs) handing on to those packages; blobs are kept per tenant.
using Amazon.S3;
using Amazon.S3.Model;
using Azure.Storage.Blobs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.BlobStoring.Aws;
using Volo.Abp.BlobStoring.Azure;
using Volo.Abp.BlobStoring.FileSystem;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.BlobStoring
{
    public interface IBlobContainer
    {
        Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default);
        Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default);
        Task<Stream?> GetOrNullAsync(string name, CancellationToken cancellationToken = default);
        Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default);
        Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default);
    }

    public interface IBlobContainerFactory
    {
        IBlobContainer Create(string name);
    }

    /// <summary>The container configured under the name, with the provider its configuration names.</summary>
    public class BlobContainerFactory(IOptions<AbpBlobStoringOptions> options, ICurrentTenant currentTenant, IServiceProvider serviceProvider)
        : IBlobContainerFactory, ITransientDependency
    {
        public IBlobContainer Create(string name)
        {
            if (name == null || !options.Value.Containers.ByName.TryGetValue(name, out var configuration))
            {
                throw new AbpException($"No blob container is configured under the name {name}.");
            }

            // The container name is also part of the key prefix for S3 and Azure, so
            // "host/files/a.txt" is stored in the configured bucket or container; ABP's S3 and
            // Azure providers leave the container name out of the blob key. The container's
            // multi-tenancy setting is not consulted, since every container here is kept per
            // tenant.
            var tenantFolder = currentTenant.Id is { } tenantId ? $"tenants/{tenantId:D}" : "host";
            return configuration.ProviderConfiguration switch
            {
                FileSystemBlobProviderConfiguration fileSystem => new FileSystemBlobContainer(Path.Combine(fileSystem.BasePath, tenantFolder, name)),
                AwsBlobProviderConfiguration aws => new AwsBlobContainer(serviceProvider.GetRequiredService<IAmazonS3ClientFactory>(), aws, $"{tenantFolder}/{name}/"),
                AzureBlobProviderConfiguration azure => new AzureBlobContainer(azure, $"{tenantFolder}/{name}/"),
                _ => throw new AbpException($"The blob container {name} has no provider.")
            };
        }
    }

    public class FileSystemBlobContainer(string folder) : IBlobContainer
    {
        private string PathOf(string name) => Path.Combine(folder, name.Replace('\\', '/'));

        public async Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default)
        {
            var path = PathOf(name);
            if (!overrideExisting && File.Exists(path)) throw new AbpException($"Blob {name} exists already.");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using var file = File.Create(path);
            await stream.CopyToAsync(file, cancellationToken);
        }

        public async Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default) =>
            await GetOrNullAsync(name, cancellationToken) ?? throw new AbpException($"There is no blob {name}.");

        public Task<Stream?> GetOrNullAsync(string name, CancellationToken cancellationToken = default) =>
            Task.FromResult<Stream?>(File.Exists(PathOf(name)) ? File.OpenRead(PathOf(name)) : null);

        public Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default) => Task.FromResult(File.Exists(PathOf(name)));

        public Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default)
        {
            var exists = File.Exists(PathOf(name));
            if (exists) File.Delete(PathOf(name));
            return Task.FromResult(exists);
        }
    }

    public class AwsBlobContainer(IAmazonS3ClientFactory clientFactory, AwsBlobProviderConfiguration configuration, string prefix) : IBlobContainer
    {
        public async Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default)
        {
            using var client = await clientFactory.GetAmazonS3Client(configuration);
            if (configuration.CreateContainerIfNotExists) await client.PutBucketAsync(configuration.ContainerName, cancellationToken).ContinueWith(_ => { });
            // The object is written whether or not overrideExisting is set, unlike ABP's S3
            // provider, which throws a BlobAlreadyExistsException when the blob exists and
            // overriding is off.
            await client.PutObjectAsync(new PutObjectRequest { BucketName = configuration.ContainerName, Key = prefix + name, InputStream = stream }, cancellationToken);
        }

        public async Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default) =>
            await GetOrNullAsync(name, cancellationToken) ?? throw new AbpException($"There is no blob {name}.");

        public async Task<Stream?> GetOrNullAsync(string name, CancellationToken cancellationToken = default)
        {
            using var client = await clientFactory.GetAmazonS3Client(configuration);
            try
            {
                using var response = await client.GetObjectAsync(configuration.ContainerName, prefix + name, cancellationToken);
                var memory = new MemoryStream();
                await response.ResponseStream.CopyToAsync(memory, cancellationToken);
                memory.Position = 0;
                return memory;
            }
            catch (AmazonS3Exception e) when (e.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        public async Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default) => await GetOrNullAsync(name, cancellationToken) != null;

        public async Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default)
        {
            using var client = await clientFactory.GetAmazonS3Client(configuration);
            await client.DeleteObjectAsync(configuration.ContainerName, prefix + name, cancellationToken);
            // This gives true even when there was no such blob, whereas ABP's S3 provider first
            // checks for the blob and gives false when it is missing.
            return true;
        }
    }

    public class AzureBlobContainer(AzureBlobProviderConfiguration configuration, string prefix) : IBlobContainer
    {
        private async Task<BlobContainerClient> ContainerAsync(CancellationToken cancellationToken)
        {
            var container = new BlobContainerClient(configuration.ConnectionString, configuration.ContainerName);
            if (configuration.CreateContainerIfNotExists) await container.CreateIfNotExistsAsync(cancellationToken: cancellationToken);
            return container;
        }

        public async Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default) =>
            await (await ContainerAsync(cancellationToken)).GetBlobClient(prefix + name).UploadAsync(stream, overrideExisting, cancellationToken);

        public async Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default) =>
            await GetOrNullAsync(name, cancellationToken) ?? throw new AbpException($"There is no blob {name}.");

        public async Task<Stream?> GetOrNullAsync(string name, CancellationToken cancellationToken = default)
        {
            var blob = (await ContainerAsync(cancellationToken)).GetBlobClient(prefix + name);
            if (!await blob.ExistsAsync(cancellationToken)) return null;
            var memory = new MemoryStream();
            await blob.DownloadToAsync(memory, cancellationToken);
            memory.Position = 0;
            return memory;
        }

        public async Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default) =>
            await (await ContainerAsync(cancellationToken)).GetBlobClient(prefix + name).ExistsAsync(cancellationToken);

        public async Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default) =>
            await (await ContainerAsync(cancellationToken)).GetBlobClient(prefix + name).DeleteIfExistsAsync(cancellationToken: cancellationToken);
    }
}
