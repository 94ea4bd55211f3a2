/*
 * Stand-in for the ImageVault client SDK (client factory, query client, media service channel,
 * OAuth token helper, client options and their registration), which no registry serves. It holds
 * only what the ImageVault migration add-on calls and talks over HTTP to the ImageVault server
 * stand-in (stubs/ImageVaultServer) at ImageVaultClientOptions.Url.
 */
using System.Linq.Expressions;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ImageVault.Client.Authentication;
using ImageVault.Client.Configuration;
using ImageVault.Client.Query;
using ImageVault.Common.Data;
using ImageVault.Common.Data.Query;
using ImageVault.Common.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ImageVault.Client
{
    public interface IClientFactory
    {
        Client GetSdkClient();
    }

    /// <summary>
    /// Hands out one client, so its token is shared by every caller.
    /// </summary>
    public class ClientFactory : IClientFactory
    {
        private readonly Client client;

        public ClientFactory(IOptions<ImageVaultClientOptions> options)
        {
            client = new Client(options.Value);
        }

        public Client GetSdkClient()
        {
            return client;
        }
    }

    public class Client
    {
        /// <summary>
        /// The server route that lists each queryable type.
        /// </summary>
        private static readonly Dictionary<Type, string> Resources = new()
        {
            [typeof(Vault)] = "apiv2/vaults",
            [typeof(MediaItem)] = "apiv2/mediaitems",
            [typeof(Media)] = "apiv2/media",
            [typeof(Thumbnail)] = "apiv2/thumbnails"
        };

        private readonly ImageVaultClientOptions options;
        private readonly IAuthTokenUtil authTokenUtil;

        public Client(ImageVaultClientOptions options)
        {
            this.options = options;
            authTokenUtil = new IvOAuthTokenUtil(options, null, null, null);
        }

        public IvQuery<T> Query<T>()
        {
            return new IvQuery<T>(this, null);
        }

        public IvQuery<T> Load<T>(int id)
        {
            return new IvQuery<T>(this, id);
        }

        public T CreateChannel<T>() where T : class
        {
            if (typeof(T) != typeof(IMediaService))
            {
                throw new NotSupportedException($"No ImageVault service channel for {typeof(T).Name}.");
            }

            return (T)(object)new MediaServiceChannel(this);
        }

        internal List<T> Fetch<T>(string queryString)
        {
            if (!Resources.TryGetValue(typeof(T), out var resource))
            {
                throw new NotSupportedException($"ImageVault cannot be queried for {typeof(T).Name}.");
            }

            return Send<List<T>>(HttpMethod.Get, resource + queryString, null);
        }

        internal TResult Send<TResult>(HttpMethod method, string path, object body)
        {
            using var request = new HttpRequestMessage(method, new Uri(options.Url, path));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authTokenUtil.GetAuthToken(false));
            if (body != null)
            {
                request.Content = new StringContent(JsonSerializer.Serialize(body, ImageVaultHttp.Json), Encoding.UTF8, "application/json");
            }

            using var stream = ImageVaultHttp.Send(ImageVaultHttp.SharedClient, request);
            return JsonSerializer.Deserialize<TResult>(stream, ImageVaultHttp.Json);
        }
    }

    internal class MediaServiceChannel : IMediaService
    {
        private readonly Client client;

        public MediaServiceChannel(Client client)
        {
            this.client = client;
        }

        public List<MediaItem> Find(MediaItemQuery query)
        {
            return client.Send<List<MediaItem>>(HttpMethod.Post, "apiv2/mediaitems/find", query);
        }
    }

    internal static class ImageVaultHttp
    {
        internal static readonly HttpClient SharedClient = new();
        internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// Returns the buffered response body. The callers take a WebException to mean that
        /// ImageVault cannot be reached, so transport failures, time-outs and error statuses all
        /// surface as one.
        /// </summary>
        internal static Stream Send(HttpClient httpClient, HttpRequestMessage request)
        {
            HttpResponseMessage response;
            try
            {
                response = httpClient.Send(request);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                throw new WebException($"ImageVault at {request.RequestUri} could not be reached: {ex.Message}", ex,
                    ex is TaskCanceledException ? WebExceptionStatus.Timeout : WebExceptionStatus.ConnectFailure, null);
            }

            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
                throw new WebException($"ImageVault answered {(int)response.StatusCode} {response.ReasonPhrase} for {request.RequestUri}",
                    WebExceptionStatus.ProtocolError);
            }

            return response.Content.ReadAsStream();
        }
    }
}

namespace ImageVault.Client.Query
{
    /// <summary>
    /// A query recorded by the client and run by ToList and the single-item calls. Where filters
    /// apply before Skip and Take whatever the call order, as they would in a server-side query.
    /// </summary>
    public class IvQuery<T>
    {
        private readonly ImageVault.Client.Client client;
        private readonly int? id;
        private readonly List<Func<T, bool>> filters = new();
        private int skip;
        private int? take;

        internal List<string> Includes { get; } = new();
        internal string ResizeParameters { get; set; }

        internal IvQuery(ImageVault.Client.Client client, int? id)
        {
            this.client = client;
            this.id = id;
        }

        public IvQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            filters.Add(predicate.Compile());
            return this;
        }

        public IvQuery<T> Skip(int count)
        {
            skip = count;
            return this;
        }

        public IvQuery<T> Take(int count)
        {
            take = count;
            return this;
        }

        public List<T> ToList()
        {
            var parameters = new List<string>();
            if (id.HasValue)
            {
                parameters.Add($"id={id}");
            }
            if (Includes.Count > 0)
            {
                parameters.Add("include=" + string.Join(",", Includes));
            }
            if (ResizeParameters != null)
            {
                parameters.Add(ResizeParameters);
            }

            // The server answers with the whole set for the id and includes; the filters narrow
            // it before the page is cut.
            IEnumerable<T> items = client.Fetch<T>(parameters.Count == 0 ? "" : "?" + string.Join("&", parameters));
            foreach (var filter in filters)
            {
                items = items.Where(filter);
            }

            items = items.Skip(skip);
            if (take.HasValue)
            {
                items = items.Take(take.Value);
            }

            return items.ToList();
        }

        public T FirstOrDefault()
        {
            return ToList().FirstOrDefault();
        }

        public T SingleOrDefault()
        {
            return ToList().SingleOrDefault();
        }
    }

    public static class QueryExtensions
    {
        /// <summary>
        /// Asks the server to fill a related collection that it leaves out otherwise.
        /// </summary>
        public static IvQuery<T> Include<T>(this IvQuery<T> query, Expression<Func<T, object>> member)
        {
            var body = member.Body is UnaryExpression conversion ? conversion.Operand : member.Body;
            query.Includes.Add(((MemberExpression)body).Member.Name);
            return query;
        }

        public static IvQuery<T> Resize<T>(this IvQuery<T> query, int width, int height, ResizeMode resizeMode)
        {
            query.ResizeParameters = $"width={width}&height={height}&resizeMode={resizeMode}";
            return query;
        }
    }
}

namespace ImageVault.Client.Configuration
{
    public class ImageVaultClientOptions
    {
        /// <summary>
        /// Base address of the ImageVault server, for example http://127.0.0.1:5081/.
        /// </summary>
        public Uri Url { get; set; }
        public string ClientIdentity { get; set; }
        public string ClientSecret { get; set; }
    }
}

namespace ImageVault.Client.Authentication
{
    public interface IAuthTokenUtil
    {
        /// <summary>
        /// With refresh true a new token is requested even while the cached one is still valid.
        /// </summary>
        string GetAuthToken(bool refresh);
    }

    /// <summary>
    /// Gets a token for the client identity and secret with the OAuth client-credentials grant and
    /// keeps it until shortly before it expires. The HTTP client is optional; the logger and clock
    /// arguments the callers pass (null) are not used.
    /// </summary>
    public class IvOAuthTokenUtil : IAuthTokenUtil
    {
        private readonly ImageVaultClientOptions options;
        private readonly HttpClient httpClient;
        private readonly object gate = new();
        private string token;
        private DateTimeOffset expires;

        public IvOAuthTokenUtil(ImageVaultClientOptions options, HttpClient httpClient, ILogger logger, TimeProvider timeProvider)
        {
            this.options = options;
            this.httpClient = httpClient ?? ImageVaultHttp.SharedClient;
        }

        public string GetAuthToken(bool refresh)
        {
            lock (gate)
            {
                if (!refresh && token != null && DateTimeOffset.UtcNow < expires)
                {
                    return token;
                }

                using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(options.Url, "apiv2/oauth/token"))
                {
                    Content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["grant_type"] = "client_credentials",
                        ["client_id"] = options.ClientIdentity ?? "",
                        ["client_secret"] = options.ClientSecret ?? ""
                    })
                };
                using var stream = ImageVaultHttp.Send(httpClient, request);
                var answer = JsonNode.Parse(stream);
                token = (string)answer["access_token"];
                // A minute's margin keeps a token from running out between this check and its use.
                expires = DateTimeOffset.UtcNow.AddSeconds((int)answer["expires_in"] - 60);
                return token;
            }
        }
    }
}

namespace ImageVault.Client.Extensions.DependencyInjection
{
    public static class ImageVaultClientServiceCollectionExtensions
    {
        /// <summary>
        /// Binds the client options from the "ImageVault:Client" configuration section (Url,
        /// ClientIdentity, ClientSecret) and registers the client factory.
        /// </summary>
        public static IServiceCollection AddImageVaultClient(this IServiceCollection services)
        {
            services.AddOptions<ImageVaultClientOptions>().BindConfiguration("ImageVault:Client");
            services.TryAddSingleton<IClientFactory, ClientFactory>();
            return services;
        }
    }
}
