/*
 * Builds a Refit client for IBranchOrthancClient aimed at a caller-given base URL. Each Create
 * call takes a fresh HttpClient from the "BranchDicomEngine" registration, so handlers set up
 * under that name apply. Each client also gets its own base address and timeout, so clients for
 * different branches never share them.
 */
using Refit;
using System;
using System.Net.Http;
using Volo.Abp.DependencyInjection;

namespace Melteria.Pacs
{
    using System.Text.Json.Serialization;


    /// <summary>
    /// Factory that creates a Refit client bound to a specific branch's DICOM engine URL.
    /// Uses the registered "BranchDicomEngine" HttpClient.
    /// </summary>
    public class BranchOrthancClientFactory : IBranchOrthancClientFactory, ITransientDependency
    {
        public const string HttpClientName = "BranchDicomEngine";

        private readonly IHttpClientFactory _httpClientFactory;

        public BranchOrthancClientFactory(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public IBranchOrthancClient Create(string baseUrl)
        {
            // Null, empty or whitespace-only URLs are rejected before any client is made.
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new ArgumentException("Branch DICOM engine URL is required.", nameof(baseUrl));
            }

            var httpClient = _httpClientFactory.CreateClient(HttpClientName);
            httpClient.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
            // Five minutes allows long transfers; the timeout applies to this client only.
            httpClient.Timeout = TimeSpan.FromMinutes(5);

            return RestService.For<IBranchOrthancClient>(httpClient);
        }
    }
}
