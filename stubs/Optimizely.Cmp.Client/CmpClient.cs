/*
 * Stand-in for the Optimizely CMP client package (Optimizely.Cmp.Client), which no registry serves.
 * It holds only what the CMP migration code calls: ICmpClient.SendAsync, which sends a request
 * relative to the CMP base URL with the body as JSON and reads the answer back into T, and
 * AddCmpClient, which registers it with the base URL from the configuration key "Cmp:BaseUrl".
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Optimizely.Cmp.Client
{
    public interface ICmpClient
    {
        Task<T> SendAsync<T>(string relativeUrl, HttpMethod method, object body = null);
    }

    public class CmpClient : ICmpClient
    {
        // The callers' DTOs mix cases (Upload_meta_fields, Total_count, data) against the server's
        // lower-case names, so names are matched without regard to case.
        private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

        private readonly HttpClient _httpClient;

        public CmpClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// The body is serialized with its own member names, since the callers already spell them
        /// as the server expects (folder_id, parent_folder_id). A failed status throws
        /// HttpRequestException with its StatusCode set, so a caller can let a 403 pass; an empty
        /// answer gives default.
        /// </summary>
        public async Task<T> SendAsync<T>(string relativeUrl, HttpMethod method, object body = null)
        {
            using var request = new HttpRequestMessage(method, relativeUrl);
            if (body != null)
            {
                request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType()), Encoding.UTF8, "application/json");
            }

            using var response = await _httpClient.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"CMP {method} {relativeUrl} answered {(int)response.StatusCode} {response.StatusCode}: {text}", null, response.StatusCode);
            }

            return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, ReadOptions);
        }
    }

    public static class CmpClientServiceCollectionExtensions
    {
        public static IServiceCollection AddCmpClient(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton<ICmpClient>(_ =>
            {
                var baseUrl = configuration["Cmp:BaseUrl"];
                if (string.IsNullOrWhiteSpace(baseUrl))
                {
                    throw new InvalidOperationException("Cmp:BaseUrl is not set; it must point at the CMP server.");
                }

                // Without the trailing slash a relative URL such as "folders" would replace the last
                // segment of the base path instead of being added to it.
                return new CmpClient(new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") });
            });
            return services;
        }
    }
}
