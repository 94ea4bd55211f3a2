/*
 * Reads vaults, media items with their metadata, and file bytes from ImageVault so they can be
 * carried into the CMS. Paging goes through the SDK query client from the injected factory. The
 * public enumerator first loads all vaults once and counts the vault's items. It then requests
 * fixed-size chunks by offset until that count is covered, turning each item into an
 * ImageVaultMedia whose metadata names its vault. Downloads bypass the SDK and use HttpClient with
 * a freshly requested token, retried up to three times.
 */
using System;
using ImageVault.Client.Query;
using ImageVault.EPiServer;
using Microsoft.Extensions.Options;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.Cache;
using System.Net.Http;
using System.Threading;
using ImageVault.Common.Data;
using ImageVault.Common.Data.Effects;
using ImageVault.Common.Data.Query;
using ImageVault.Common.Services;
using ImageVault.Client;
using ImageVault.Client.Configuration;
using ImageVault.Client.Authentication;
using Microsoft.Extensions.Logging;

namespace Dorvatix.ImageVaultMigration
{
    public class ImageVaultSdkWrapper : IImageVaultSdkWrapper
    {
        private readonly IOptions<ImageVaultMigrationOptions> _imageVaultMigrationOptions;
        private readonly IClientFactory _clientFactory;
        /// <summary>
        /// Base address of the image bank; relative media and conversion URLs are resolved against
        /// it.
        /// </summary>
        private readonly Uri imageVaultUrl;
        /// <summary>
        /// Built once in the constructor and shared by the authentication check and every download
        /// attempt, each of which asks it for a token again.
        /// </summary>
        private readonly IAuthTokenUtil authTokenService;
        private readonly ILogger<ImageVaultSdkWrapper> _logger;

        public ImageVaultSdkWrapper(IOptions<ImageVaultClientOptions> imageVaultClientOptions,
                                    IOptions<ImageVaultMigrationOptions> imageVaultMigrationOptions,
                                    IClientFactory clientFactory,
                                    ILogger<ImageVaultSdkWrapper> logger)
        {
            var options = imageVaultClientOptions.Value;
            imageVaultUrl = options.Url;

            // Only the client options are supplied; the other three constructor arguments are
            // passed as null.
            authTokenService = new IvOAuthTokenUtil(options, null, null, null);
            _imageVaultMigrationOptions = imageVaultMigrationOptions;
            _clientFactory = clientFactory;
            _logger = logger;
        }

        /// <summary>
        /// Iterator method: nothing, not even the vault list or the count, is fetched until the
        /// first MoveNext, and each chunk is queried only after the previous one has been consumed.
        /// With a count of 25 and ChunkSize 10, offsets 0, 10 and 20 are queried, and the last
        /// query returns up to 5 items.
        /// </summary>
        public IEnumerable<ImageVaultMedia> GetMediaItems(int vaultId) 
        {  
            var vaults = GetVaults().ToList();
            var vaultItemsCount = GetVaultStatistics(vaultId);
            // ChunkSize must be positive; with zero the offset never advances and the loop keeps
            // querying while the vault has items.
            var chunkSize = _imageVaultMigrationOptions.Value.ChunkSize;
            var offset = 0;

            // The stop condition uses the count from GetVaultStatistics, not the size of the
            // returned chunks. An empty chunk therefore does not end the loop, and paging ends
            // only once the offset reaches that count.
            while (offset < vaultItemsCount)
            {
                var mediaItems = GetMediaItems(vaultId, offset, chunkSize, vaults);

                foreach (var mediaItem in mediaItems)
                {
                    yield return mediaItem;
                }

                offset += chunkSize;
            }
        }

        /// <summary>
        /// Runs one paged query: skip offset and take chunkSize, with agreements, categories,
        /// metadata and publish information loaded. The query is limited to the vault and to
        /// Processed, Syncing or New items. Any exception from ToList surfaces inside the caller's
        /// enumeration of the public enumerator.
        /// </summary>
        private IEnumerable<ImageVaultMedia> GetMediaItems(int vaultId, int offset, int chunkSize, IList<Vault> vaults)
        {
            var query = _clientFactory.GetSdkClient().Query<MediaItem>();
            var chunk = query
                .Skip(offset)
                .Take(chunkSize)
                .Include(x => x.Agreements)
                .Include(x => x.Categories)
                .Include(x => x.Metadata)
                .Include(x => x.PublishInformation)
                .Where(x => x.VaultId == vaultId)
                .Where(x => x.State == MediaItemState.Processed ||
                            x.State == MediaItemState.Syncing ||
                            x.State == MediaItemState.New)
                .ToList();

            _logger.LogInformation($"Retrieved {chunk.Count} items in chunk at offset {offset} for vault {vaultId}");

            foreach (var mediaItem in chunk)
            {
                yield return GetImageVaultMedia(mediaItem, vaults);
            }
        }

        /// <summary>
        /// Runs the same query as the chunked reader but collects the results into a list, so
        /// failures are handled here rather than inside the caller's foreach.
        /// </summary>
        private IEnumerable<ImageVaultMedia> GetMediaItemsSafe(int vaultId, int offset, int chunkSize, IList<Vault> vaults)
        {
            var client = _clientFactory.GetSdkClient();
            var result = new List<ImageVaultMedia>();

            try
            {
                var query = client.Query<MediaItem>();
                var chunk = query
                    .Skip(offset)
                    .Take(chunkSize)
                    .Include(x => x.Agreements)
                    .Include(x => x.Categories)
                    .Include(x => x.Metadata)
                    .Include(x => x.PublishInformation)
                    .Where(x => x.VaultId == vaultId)
                    .Where(x => x.State == MediaItemState.Processed ||
                                x.State == MediaItemState.Syncing ||
                                x.State == MediaItemState.New)
                    .ToList();

                _logger.LogInformation($"Successfully retrieved {chunk.Count} items in chunk at offset {offset} for vault {vaultId}");

                foreach (var mediaItem in chunk)
                {
                    result.Add(GetImageVaultMedia(mediaItem, vaults));
                }
            }
            catch (Exception ex)
            {
                // Falls back to one query per position. For offset 0 and chunkSize 12, positions 0
                // through 11 are each requested with Skip(i).Take(1), so a failing item costs only
                // its own slot.
                _logger.LogWarning(ex, $"Failed to retrieve chunk at offset {offset} for vault {vaultId}. Attempting individual item retrieval. Error: {ex.Message}");

                for (int i = 0; i < chunkSize; i++)
                {
                    ImageVaultMedia mediaItem = null;
                    try
                    {
                        var singleItem = client.Query<MediaItem>()
                            .Skip(offset + i)
                            .Take(1)
                            .Include(x => x.Agreements)
                            .Include(x => x.Categories)
                            .Include(x => x.Metadata)
                            .Include(x => x.PublishInformation)
                            .Where(x => x.VaultId == vaultId)
                            .Where(x => x.State == MediaItemState.Processed ||
                                        x.State == MediaItemState.Syncing ||
                                        x.State == MediaItemState.New)
                            .FirstOrDefault();

                        // A null means nothing exists at that position, for example past the end
                        // of the vault; it is skipped without logging.
                        if (singleItem != null)
                        {
                            mediaItem = GetImageVaultMedia(singleItem, vaults);
                        }
                    }
                    catch (Exception itemEx)
                    {
                        _logger.LogError(itemEx, $"Failed to retrieve media item at index {offset + i} for vault {vaultId}: {itemEx.Message}");
                        // The failing position is logged and dropped, so the returned list can be
                        // shorter than chunkSize and does not show which positions are missing.
                        continue; 
                    }

                    if (mediaItem != null)
                    {
                        result.Add(mediaItem);
                    }
                }

                _logger.LogInformation($"Retrieved {result.Count} items individually after chunk failure at offset {offset} for vault {vaultId}");
            }

            return result;
        }


        /// <summary>
        /// Eagerly returns the first count items (12 by default) through the fallback-capable
        /// reader. The full vault list is loaded first so each item can carry its vault's name.
        /// </summary>
        public IEnumerable<ImageVaultMedia> GetMediaItemsPreview(int vaultId, int count = 12) 
        {  
            var vaults = GetVaults().ToList();
            return GetMediaItemsSafe(vaultId, 0, count, vaults);
        }
 
        /// <summary>
        /// Loads one item by id with the same related data as the paged reads, and returns null
        /// with a warning when the item does not exist. The optional effects are only recorded in
        /// the resulting metadata.
        /// </summary>
        public ImageVaultMedia GetMediaItem(int mediaItemId, 
                                            IList<Vault> vaults, 
                                            IList<Effect> effects = null)
        {
            _logger.LogInformation($"Retrieving media item {mediaItemId}");

            var client = _clientFactory.GetSdkClient();
            var mediaItem = client.Load<MediaItem>(mediaItemId)
                .Include(x => x.Agreements)
                .Include(x => x.Categories)
                .Include(x => x.Metadata)
                .Include(x => x.PublishInformation)
                .FirstOrDefault();

            if (mediaItem == null)
            {
                _logger.LogWarning($"Media item {mediaItemId} not found");
                return null;
            }

            _logger.LogInformation($"Retrieved media item {mediaItemId}, name='{mediaItem.Name}'");

            return GetImageVaultMedia(mediaItem, vaults, effects);
        }

        /// <summary>
        /// Flattens an SDK item into an ImageVaultMedia whose Metadata holds fixed Iv-prefixed
        /// keys. The vault is looked up by id in the passed list, and vault.Name is read from the
        /// match. The list therefore has to contain the item's vault, as the full list from
        /// GetVaults does.
        /// </summary>
        public ImageVaultMedia GetImageVaultMedia(MediaItem mediaItem,  IList<Vault> vaults, IList<Effect> effects = null)
        {
            var vaultId = mediaItem.VaultId;
            var vault = vaults.FirstOrDefault(x => x.Id == vaultId);

            var metaDictionary = new Dictionary<string,object>()
            {
                { MigrationServiceCms.IvMediaId, mediaItem.Id},
                { MigrationServiceCms.IvDateAdded, mediaItem.DateAdded },
                { MigrationServiceCms.IvAddedBy, mediaItem.AddedBy },
                { MigrationServiceCms.IvVaultId, vaultId },
                { MigrationServiceCms.IvVaultName, vault.Name },
                { MigrationServiceCms.IvState, mediaItem.State.ToString()}
            };

            // Optional keys are added only when their collection is non-null and non-empty.
            // Categories become a comma-separated list of names, for example "Nature, Travel".
            if(mediaItem.Categories != null && mediaItem.Categories.Any())
            {
                var categoryNames = mediaItem.Categories.Select(c => c.Name).ToList();
                metaDictionary[MigrationServiceCms.IvCategories] = string.Join(", ", categoryNames);
            }
            if (mediaItem.Agreements != null && mediaItem.Agreements.Any())
            {
                // Agreements and publish information are stored as JSON strings, so every
                // dictionary value stays a single scalar.
                metaDictionary[MigrationServiceCms.IvAgreement] = System.Text.Json.JsonSerializer.Serialize(mediaItem.Agreements);
            }

            if (mediaItem.PublishInformation != null && mediaItem.PublishInformation.Any())
            {
                metaDictionary[MigrationServiceCms.IvPublishingSources] = System.Text.Json.JsonSerializer.Serialize(mediaItem.PublishInformation);
            }

            if (effects != null && effects.Any())
            {
                // Each effect is stored by its ToString text inside a JSON array. Add cannot
                // collide here because no earlier step sets this key.
                metaDictionary.Add(MigrationServiceCms.IvEffectUsed, System.Text.Json.JsonSerializer.Serialize(effects.Select(x => x.ToString())));
            }

            return new ImageVaultMedia
            {
                Id = mediaItem.Id,
                Name = mediaItem.Name,
                Metadata = metaDictionary
            };
        }

        /// <summary>
        /// FirstOrDefault makes this return null when no media exists for the id; GetItem below
        /// behaves the same way.
        /// </summary>
        public Media GetMedia(int mediaId)
        {
            var client = _clientFactory.GetSdkClient();
            return client.Load<Media>(mediaId)
                .FirstOrDefault();
        }

        /// <summary>
        /// Asks the SDK for a 120 by 120 thumbnail scaled with ScaleToFill. SingleOrDefault returns
        /// null when nothing loads and throws if the load yields more than one result.
        /// </summary>
        public Thumbnail GetThumbnail(int mediaId)
        {            
            var client = _clientFactory.GetSdkClient();
            return client.Load<Thumbnail>(mediaId)
                .Resize(120, 120, ResizeMode.ScaleToFill)
                .SingleOrDefault();
        }

        /// <summary>
        /// Any exception while getting a token is logged and reported as false, so callers only see
        /// a yes or no answer.
        /// </summary>
        public bool IsAuthenticated()
        {
            try
            {
                var token = authTokenService.GetAuthToken(true);
                var authenticated = !String.IsNullOrWhiteSpace(token);

                _logger.LogInformation($"Authentication check result: {authenticated}");

                return authenticated;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Authentication failed: " + ex.Message);

                return false;
            }
        }

        public byte[] DownloadMedia(Media media)
        {
            _logger.LogInformation($"Downloading media id={media.Id}, name='{media.Name}'");

            var url = media.Url;

            // URLs starting with "http" are used as given. Any other URL has every "/imagevault"
            // removed and is resolved against the base address. For example,
            // "/imagevault/publishedmedia/x.jpg" becomes "/publishedmedia/x.jpg", and its leading
            // slash replaces any path on the base address.
            var downloadUrl = url.StartsWith("http")
                ? new Uri(url)
                : new Uri(imageVaultUrl, url.Replace("/imagevault", String.Empty));

            _logger.LogInformation($"Download URL for media {media.Id}: {downloadUrl}");

            var data = DownloadFile(downloadUrl);

            _logger.LogInformation($"Successfully downloaded media {media.Id}, size={data.Length} bytes");

            return data;
        }

        /// <summary>
        /// Tries up to three times. Each attempt builds a new HttpClient and requests a new token
        /// before sending, and success returns the whole body buffered in memory.
        /// </summary>
        private byte[] DownloadFile(Uri downloadUrl)
        {
            const int MaxRetries = 3;

            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                try
                {                    
                    _logger.LogInformation($"Downloading from {downloadUrl} (attempt {attempt})");

                    using (var httpClient = new HttpClient())
                    {
                        var token = authTokenService.GetAuthToken(true);
                        httpClient.DefaultRequestHeaders.Add("authorization", token);

                        using (var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl))
                        using (var response = httpClient.Send(request))
                        {
                            // A non-success status throws here, so it counts as a failed attempt
                            // and is retried like a network error.
                            response.EnsureSuccessStatusCode();

                            using (var stream = response.Content.ReadAsStream())
                            using (var memoryStream = new MemoryStream())
                            {
                                stream.CopyTo(memoryStream);
                                var bytes = memoryStream.ToArray();

                                _logger.LogInformation($"Successfully downloaded {bytes.Length} bytes from {downloadUrl} (attempt {attempt})");

                                return bytes;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, $"Download attempt {attempt} failed for {downloadUrl}");

                    // After the third failure the original exception is rethrown unchanged;
                    // earlier failures wait 200 ms before the next attempt.
                    if (attempt == MaxRetries)
                    {
                        _logger.LogError(ex, $"Could not download from {downloadUrl} after {MaxRetries} attempts");
                        throw;
                    }

                    Thread.Sleep(200);
                }
            }

            // Every loop path returns or rethrows, so execution never reaches this line; C# still
            // requires the method to end in a return or throw.
            throw new InvalidOperationException($"Failed to download from {downloadUrl} after {MaxRetries} attempts");
        }


        /// <summary>
        /// Builds a MediaItemQuery for one id that asks for version, download and publish details,
        /// with the original format by default. When any effects are given, a thumbnail format
        /// carrying those effects replaces the original format, so the conversions returned
        /// describe the converted image.
        /// </summary>
        private IEnumerable<MediaItem> GetVersions(int mediaId, List<Effect> originalValueEffects = null)
        {
            var imageVaultQueryBuilder = new MediaItemQuery
            {
                Filter =
                {
                    Id = {mediaId}
                },
                Populate =
                {
                    MediaVersion = true,
                    CanBeDownloaded = true,
                    PublishDetails = true,
                    MediaFormats = new List<MediaFormatBase>(1) { new OriginalFormat() }
                }
            };

            if (originalValueEffects != null && originalValueEffects.Count > 0)
            {
                var thumbnailFormat = new ThumbnailFormat();
                foreach (var effect in originalValueEffects) 
                    thumbnailFormat.Effects.Add(effect);

                imageVaultQueryBuilder.Populate.MediaFormats = new List<MediaFormatBase>(1) { thumbnailFormat };
            }

            // Uses the service channel's Find rather than the LINQ query, because MediaItemQuery
            // carries the format and populate settings.
            var mediaItems = _clientFactory.GetSdkClient().CreateChannel<IMediaService>().Find(imageVaultQueryBuilder);

            return mediaItems.ToList();
        }

        /// <summary>
        /// Loads every vault with its metadata definitions in one query; callers pass this list
        /// into each item conversion for the vault names.
        /// </summary>
        public IList<Vault> GetVaults() 
        {  
            var client = _clientFactory.GetSdkClient();

            _logger.LogInformation("Retrieving all vaults from ImageVault");

            var vaults = client.Query<Vault>()
            .Include(m => m.MetadataDefinitions).ToList();

            _logger.LogInformation($"Retrieved {vaults.Count} vaults from ImageVault");

            return vaults;
        }

        /// <summary>
        /// The query sets only the vault filter and no state filter, and the count is the number of
        /// items Find returns.
        /// </summary>
        public int GetVaultStatistics(int vaultId)
        {
            _logger.LogInformation($"Retrieving vault statistics for vault {vaultId}");

            var vaultQuery = new MediaItemQuery();
            vaultQuery.Filter.VaultId.Add(vaultId);

            var result = _clientFactory.GetSdkClient().CreateChannel<IMediaService>().Find(vaultQuery);

            _logger.LogInformation($"Vault {vaultId} contains {result.Count} items");

            return result.Count;
        }

        public Media GetItem(int id)
        {
            var client = _clientFactory.GetSdkClient();
            
            return client.Load<Media>(id)
                .FirstOrDefault();
        }

        /// <summary>
        /// Downloads the converted version described by a media reference. It calls GetVersions
        /// with the reference's effects and takes the first conversion URL of the first item, or
        /// throws when ImageVault returns no item or no conversion. That
        /// URL has every "/imagevault" removed and is fetched under apiv2/mediastreamservice
        /// through the retrying download.
        /// </summary>
        public byte[] GetVersion(MediaReference originalValue, Uri urlPrefix)
        {
            _logger.LogInformation($"Getting version for media reference id={originalValue.Id}");

            var mediaItem = GetVersions(originalValue.Id, originalValue.Effects.ToList()).FirstOrDefault();
            var url = (mediaItem?.MediaConversions?.FirstOrDefault() ?? throw new InvalidOperationException($"ImageVault has no conversion of media item {originalValue.Id}")).Url
                .Replace("/imagevault", String.Empty);

            // The path has no leading slash, so it resolves relative to the base address's path
            // instead of replacing it.
            var downloadUrl = new Uri(imageVaultUrl, $"apiv2/mediastreamservice/{url}");

            _logger.LogInformation($"Downloading version from URL: {downloadUrl}");

            var data = DownloadFile(downloadUrl);
            
            _logger.LogInformation($"Successfully downloaded version for media reference {originalValue.Id}, size={data.Length} bytes");

            return data;
        }
    }
}
