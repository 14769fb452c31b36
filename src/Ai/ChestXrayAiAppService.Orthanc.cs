namespace Melteria.Pacs.Ai
{
    public partial class ChestXrayAiAppService
    {
        private IOrthancClient _orthancClient => LazyServiceProvider.LazyGetRequiredService<IOrthancClient>();

        private OrthancResolver GetOrthancResolver() => new(_orthancClient);

        /// <summary>The Orthanc of a study's cluster and edge: this program has one DICOM engine, which every key leads to.</summary>
        private sealed class OrthancResolver(IOrthancClient orthancClient)
        {
            public Task<List<GetChildInstancesResponse>> GetChildInstancesAsync(string clusterKey, string edgeKey, string studyId) =>
                orthancClient.GetChildInstancesAsync(studyId);

            public Task<Stream> GetInstanceDicomStreamAsync(string clusterKey, string edgeKey, string instanceId) =>
                orthancClient.GetInstanceDicomStreamAsync(instanceId);

            public void ReleaseActiveEdgeInstanceRequest(string clusterKey)
            {
            }
        }
    }
}
