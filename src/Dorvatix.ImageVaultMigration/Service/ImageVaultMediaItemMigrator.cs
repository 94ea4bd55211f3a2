/*
 * Migrates a single ImageVault media item into the CMS and records the outcome in a shared
 * migration result. It first looks the item up, then fetches its full data from the given vaults.
 * It then either skips the item, simulates it in a dry run, or hands it to the CMS migration
 * service for upload. Every path that returns normally appends exactly one item result, stamps the
 * current time and increments the processed count. Uploaded and dry-run items also add an
 * old-id-to-new-id entry to the caller's mappings dictionary.
 */
using System.Collections.Generic;
using Dorvatix.ImageVaultMigration.Controllers;
using EPiServer.Core;
using ImageVault.Client.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ImageVault.Common.Data;
using System.Net;

namespace Dorvatix.ImageVaultMigration.Service
{
    public class ImageVaultMediaItemMigrator
    {
        private readonly IOptions<ImageVaultClientOptions> _imageVaultClientOptions;
        private readonly IImageVaultSdkWrapper _imageVaultSdkWrapper;
        /// <summary>
        /// The job-wide result is injected, so every call on one instance reports into the same job
        /// record.
        /// </summary>
        private readonly MigrationResult _migrationResult;
        private readonly MigrationServiceCms _migrationService;
        private readonly ILogger<ImageVaultMediaItemMigrator> _logger;

        public ImageVaultMediaItemMigrator(IOptions<ImageVaultClientOptions> imageVaultClientOptions, IImageVaultSdkWrapper imageVaultSdkWrapper, MigrationResult migrationResult, MigrationServiceCms migrationService, ILogger<ImageVaultMediaItemMigrator> logger)
        {
            _imageVaultClientOptions = imageVaultClientOptions;
            _imageVaultSdkWrapper = imageVaultSdkWrapper;
            _migrationResult = migrationResult;
            _migrationService = migrationService;
            _logger = logger;
        }

        internal void MigrateItem(TargetType targetType, int mediaItemId, string folderId, Dictionary<int, string> mappings, 
            bool matchAssetsByName, bool dryRun, bool hasMappedProperty, IList<Vault> vaults)
        {
            // Once the job is marked aborted, remaining items are skipped without adding any
            // result or counting them.
            if (_migrationResult.Aborted)
            {
                return;
            }

            _logger.LogInformation($"{_migrationResult.JobId} - Starting migration for media item id={mediaItemId}");

            Media imageVaultMedia = _imageVaultSdkWrapper.GetMedia(mediaItemId);
            // A missing item is still recorded and counted, under a placeholder name built from
            // its id.
            if (imageVaultMedia is null)
            {
                _logger.LogWarning($"{_migrationResult.JobId} - Media item id={mediaItemId} not found in ImageVault");
                var notFoundResult = new ImageVaultMigrationResult
                {
                    FileName = $"Unknown (ID: {mediaItemId})",
                    OriginalFileId = mediaItemId,
                    OriginalFileLink = _imageVaultClientOptions.Value.Url?.ToString() + "/organize/Items/" + mediaItemId.ToString(),
                    AssetMigrationResultType = ImageVaultMigrationResultType.ImageVaultMediaFileMissing,
                    ErrorMessage = $"Media item with ID {mediaItemId} not found in ImageVault"
                };
                _migrationResult.MigratedItems.Add(notFoundResult);
                _migrationResult.CurrentDateTime = DateTime.Now;
                _migrationResult.ProcessedImageVaultItemsCount++;
                return;
            }

            _logger.LogInformation($"{_migrationResult.JobId} - Retrieved media item id={imageVaultMedia.Id}, name='{imageVaultMedia.Name}'");

            ImageVaultMedia imageVaultMediaItem;
            // Only a WebException is caught here and recorded as a connection timeout. Any other
            // exception from this call leaves the method without recording a result.
            try
            {
                imageVaultMediaItem = _imageVaultSdkWrapper.GetMediaItem(mediaItemId, vaults);
            }
            catch (WebException ex)
            {
                _logger.LogError(ex, $"{_migrationResult.JobId} - Failed to retrieve media item {mediaItemId} from ImageVault. Connection timeout.");
                var timeoutResult = new ImageVaultMigrationResult
                {
                    FileName = imageVaultMedia.Name,
                    OriginalFileId = imageVaultMedia.Id,
                    OriginalFileLink = _imageVaultClientOptions.Value.Url?.ToString() + "/organize/Items/" + imageVaultMedia.Id.ToString(),
                    AssetMigrationResultType = ImageVaultMigrationResultType.Exception,
                    ErrorMessage = $"Failed to retrieve media item from ImageVault. Connection timeout."
                };
                _migrationResult.MigratedItems.Add(timeoutResult);
                _migrationResult.CurrentDateTime = DateTime.Now;
                _migrationResult.ProcessedImageVaultItemsCount++;
                return;
            }

            // The original link is the configured client URL followed by /organize/Items/ and the
            // id. When no URL is set, only the path remains.
            var itemResult = new ImageVaultMigrationResult
            {
                FileName = imageVaultMedia.Name,
                OriginalFileId = imageVaultMedia.Id,
                OriginalFileLink = _imageVaultClientOptions.Value.Url?.ToString() + "/organize/Items/" + imageVaultMedia.Id.ToString(),
                Metadata = imageVaultMediaItem.Metadata
            };

            // Items without a mapped property are not uploaded, get no mapping entry and are
            // marked as skipped.
            if (hasMappedProperty)
            {
                if (dryRun)
                {
                    itemResult.AssetMigrationResultType = ImageVaultMigrationResultType.DryRun;
                    // A dry run uploads nothing and maps the item to the root page reference
                    // string instead of a real new id. Each id may be migrated only once per
                    // mappings dictionary, because Dictionary.Add throws on a duplicate key.
                    var newFileId = ContentReference.RootPage.ToString();
                    itemResult.NewFileId = newFileId;
                    mappings.Add(mediaItemId, newFileId);
                }
                else
                {
                    try
                    {
                        _logger.LogInformation($"{_migrationResult.JobId} - Uploading media item id={imageVaultMedia.Id} to {targetType}");
                        // The service receives itemResult, and the new id is read back from
                        // it afterwards. The mapping is added only after the call returns, so a
                        // failed upload leaves no mapping.
                        long bytesProcessed = _migrationService.MigrateItem(targetType, itemResult, imageVaultMedia, folderId, matchAssetsByName);
                        _logger.LogInformation($"{_migrationResult.JobId} - Completed migration for media item id={imageVaultMedia.Id}, newId={itemResult.NewFileId}");
                        mappings.Add(mediaItemId, itemResult.NewFileId);
                        
                        // The byte total is only ever added to under the shared result's lock.
                        lock (_migrationResult.Lock)
                        {
                            _migrationResult.TotalBytesProcessed += bytesProcessed;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any upload or mapping failure, including a duplicate key in mappings, is
                        // stored on the item result with the full exception text instead of being
                        // thrown.
                        _logger.LogError(ex, $"{_migrationResult.JobId} - Failed migrating media item id={imageVaultMedia.Id}");
                        itemResult.AssetMigrationResultType = ImageVaultMigrationResultType.Exception;
                        itemResult.ErrorMessage = $"Could not upload media to {targetType}. " + ex;
                    }
                }
            }
            else
            {
                itemResult.AssetMigrationResultType = ImageVaultMigrationResultType.SkippedBecauseOfLackOfAttribute;
            }
            
            _migrationResult.MigratedItems.Add(itemResult);
            _migrationResult.CurrentDateTime = DateTime.Now;
            _migrationResult.ProcessedImageVaultItemsCount++;
        }
    }
}
