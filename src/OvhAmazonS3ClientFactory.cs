/*
 * Replaces the default S3 client factory so that the blob store talks to an S3-compatible endpoint
 * using fixed access keys. Each call builds a new client from the configuration and returns it as
 * an already completed task.
 */
using Amazon.S3;
using System.Threading.Tasks;
using Volo.Abp.BlobStoring.Aws;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Security.Encryption;

namespace Melteria.Pacs;

[Dependency(ReplaceServices = true)]
[ExposeServices(typeof(IAmazonS3ClientFactory))]
public class OvhAmazonS3ClientFactory : DefaultAmazonS3ClientFactory {
    public OvhAmazonS3ClientFactory(
        IDistributedCache<AwsTemporaryCredentialsCacheItem> cache, 
        IStringEncryptionService stringEncryptionService)
        : base(cache, stringEncryptionService) {
    }

    public override Task<AmazonS3Client> GetAmazonS3Client(AwsBlobProviderConfiguration configuration) {
        // Region must hold the endpoint URL and Name the signing region, because this override
        // reads both settings in that form.
        var clientConfig = new AmazonS3Config {
            ServiceURL = configuration.Region,         // e.g. "https://s3.eu-de.io.cloud.ovh.net"
            AuthenticationRegion = configuration.Name  // e.g. "eu-de"
        };
        return Task.FromResult(new AmazonS3Client(
            configuration.AccessKeyId,
            configuration.SecretAccessKey,
            clientConfig));
    }
}
