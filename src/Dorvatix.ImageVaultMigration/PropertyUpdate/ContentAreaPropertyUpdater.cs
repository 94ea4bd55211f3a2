/*
 * Repoints media references inside inline blocks of a content item's content areas to migrated
 * ImageVault assets and records each use. UpdateProperties finds the content area properties,
 * walks their inline blocks and hands each block to ProcessContentAreaItemWithInlineBlock. That
 * method tries the block's media properties through ProcessMediaReferenceProperty, which resolves
 * the mapping, migrates on demand when allowed, records the usage on the migrated item and then
 * skips, dry-runs or writes the new reference. The shared mappings dictionary and
 * _migrationResult.MigratedItems must both hold the media id before a usage is produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Editor;
using Dorvatix.ImageVaultMigration.Controllers;
using Dorvatix.ImageVaultMigration.Service;
using ImageVault.Common.Data;
using ImageVault.EPiServer;
using Microsoft.Extensions.Logging;

namespace Dorvatix.ImageVaultMigration.PropertyUpdate
{
    /// <summary>
    /// Property updater for content area properties; it changes only inline blocks, and items that
    /// reference shared blocks are left alone.
    /// </summary>
    public class ContentAreaPropertyUpdater : IPropertyUpdater
    {
        /// <summary>
        /// Supplies the JobId prefixed to every log entry and the MigratedItems list searched for
        /// each migrated media id.
        /// </summary>
        private readonly MigrationResult _migrationResult;
        private readonly CmsPropertyUpdater _cmsPropertyUpdater;
        private readonly ImageVaultPropertyScanner _imageVaultPropertyScanner;
        private readonly ImageVaultMediaItemMigrator _imageVaultMediaItemMigrator;
        private readonly PropertyMatcher _propertyMatcher;
        private readonly ILogger<ContentAreaPropertyUpdater> _logger;

        public ContentAreaPropertyUpdater(MigrationResult migrationResult,
                                          CmsPropertyUpdater cmsPropertyUpdater,
                                          ImageVaultPropertyScanner imageVaultPropertyScanner,
                                          ImageVaultMediaItemMigrator imageVaultMediaItemMigrator,
                                          PropertyMatcher propertyMatcher,
                                          ILogger<ContentAreaPropertyUpdater> logger)
        {
            _migrationResult = migrationResult;
            _cmsPropertyUpdater = cmsPropertyUpdater;
            _imageVaultPropertyScanner = imageVaultPropertyScanner;
            _imageVaultMediaItemMigrator = imageVaultMediaItemMigrator;
            _propertyMatcher = propertyMatcher;
            _logger = logger;
        }

        /// <summary>
        /// Returns only the usages whose update succeeded; skipped, dry-run and failed usages are
        /// still recorded on the migrated media item, but they are not part of this result.
        /// </summary>
        public PropertyUpdaterResult UpdateProperties(IContent contentItem,
                                                      Dictionary<int, string> mappings,
                                                      MigrationSettings settings,
                                                      IList<Vault> vaults)
        {
            // The scanner loads the content type by id and keeps only its content area property
            // definitions.
            var contentTypeWithImageVaultProperties = _imageVaultPropertyScanner.GetContentAreaProperties(contentItem.ContentTypeID);
            if (!contentTypeWithImageVaultProperties.Properties.Any())
            {
                return PropertyUpdaterResult.Empty();
            }

            _logger.LogInformation("{JobId} - Processing content item {ContentLink}", _migrationResult.JobId, contentItem.ContentLink);

            // The log entry above is written before this check, so a non-ContentData item is
            // logged and then returns an empty result.
            if (contentItem is not ContentData contentData)
            {
                return PropertyUpdaterResult.Empty();
            }

            var result = new List<ImageVaultAssetUsage>();

            foreach (var propertyDefinition in contentTypeWithImageVaultProperties.Properties)
            {
                var contentArea = contentData.GetPropertyValue<ContentArea>(propertyDefinition.Name);
                // A property is skipped when its value is null, has no items, or has only items
                // without an inline block.
                if (contentArea?.Items == null || !contentArea.Items.Any() || contentArea.Items.All(x => x.InlineBlock == null))
                {
                    _logger.LogInformation("{JobId} - ContentArea property {PropertyName} on {ContentLink} is null or empty, or all its items are not inline, skipping",
                                           _migrationResult.JobId,
                                           propertyDefinition.Name,
                                           contentItem.ContentLink);
                }
                else if (propertyDefinition.LanguageSpecific
                            || contentItem.IsMasterLanguageBranch())
                {
                    // Only reached for language-specific properties or the master language branch,
                    // so a property that is not language specific is changed only through the
                    // master branch. The index counts inline items only; with items [shared ref,
                    // inline A, inline B], A gets 0 and B gets 1, matching the inline-only array
                    // used later to find the block again.
                    var index = 0;
                    foreach (var contentAreaItem in contentArea.Items.Where(x => x.InlineBlock != null))
                    {
                        var usage = ProcessContentAreaItemWithInlineBlock(contentAreaItem.InlineBlock,
                            index++,
                            contentItem,
                            propertyDefinition,
                            mappings,
                            settings,
                            vaults);
                        if (usage != null)
                        {
                            result.Add(usage);
                        }
                    }
                }
            }

            // ForceUpdate is always false for this updater.
            return new PropertyUpdaterResult(result.Where(x => x.PropertyMigrationStatus == PropertyMigrationStatus.Success), false);
        }

        /// <summary>
        /// Returns the first non-null usage from the block's media properties, so any later media
        /// property on the same block is not processed once one yields a usage. Returns null when
        /// none do.
        /// </summary>
        private ImageVaultAssetUsage ProcessContentAreaItemWithInlineBlock(BlockData blockData,
                                                                           int index,
                                                                           IContent parentContent,
                                                                           PropertyDefinition parentPropertyDefinition,
                                                                           Dictionary<int, string> mappings,
                                                                           MigrationSettings settings,
                                                                           IList<Vault> vaults)
        {
            var mediaReferenceProperties = _imageVaultPropertyScanner.GetMediaReferenceProperties(blockData.ContentTypeID);
            if (mediaReferenceProperties != null)
            {
                foreach (var propertyDefinition in mediaReferenceProperties.Properties)
                {
                    var result = ProcessMediaReferenceProperty(blockData,
                        index,
                        propertyDefinition,
                        parentContent,
                        parentPropertyDefinition,
                        mappings,
                        settings,
                        vaults);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }

            return null;
        }

        private ImageVaultAssetUsage ProcessMediaReferenceProperty(BlockData blockData,
                                                                   int index,
                                                                   PropertyDefinition propertyDefinition,
                                                                   IContent parentContent,
                                                                   PropertyDefinition parentPropertyDefinition,
                                                                   Dictionary<int, string> mappings,
                                                                   MigrationSettings settings,
                                                                   IList<Vault> vaults)
        {
            // An unset media property produces no usage.
            var originalValue = blockData.GetPropertyValue<MediaReference>(propertyDefinition.Name);
            if (originalValue == null)
            {
                return null;
            }

            var mediaReferenceProperties = _imageVaultPropertyScanner.GetMediaReferenceProperties(blockData.ContentTypeID);
            if (mediaReferenceProperties == null)
            {
                return null;
            }

            // A null name from the matcher means this property is not migrated; the log text gives
            // the reason. A non-null name is the block property that receives the new reference,
            // which may differ from the source property.
            var updatedPropertyName = _propertyMatcher.GetUpdatedPropertyName(mediaReferenceProperties.ContentType, propertyDefinition);
            if (updatedPropertyName == null)
            {
                _logger.LogInformation("{JobId} - Property {PropertyName} on inline block skipped (attribute mode w/o attribute)",
                                       _migrationResult.JobId,
                                       propertyDefinition.Name);
                return null;
            }

            // When the media id has no mapping, it is migrated on demand only if
            // MigrateFromCMSNode is set; otherwise the property is skipped.
            if (!mappings.TryGetValue(originalValue.Id, out var updatedAssetId))
            {
                if (settings.MigrateFromCMSNode != null)
                {
                    _logger.LogInformation("{JobId} - On-demand migrating media id={MediaId} for inline block in {ParentContentLink} property {ParentPropertyName}",
                        _migrationResult.JobId, originalValue.Id, parentContent.ContentLink, parentPropertyDefinition.Name);

                    // The mappings dictionary is passed to the migrator, and the lookup below is
                    // repeated to check whether the media id is now mapped.
                    _imageVaultMediaItemMigrator.MigrateItem(
                        settings.TargetType,
                        originalValue.Id,
                        settings.FolderId,
                        mappings,
                        settings.MatchAssetsByName,
                        settings.DryRun,
                        true,
                        vaults);
                }
                else
                {
                    _logger.LogInformation("{JobId} - No mapping for media id={MediaId} (vault mode), skipping property {PropertyName} on inline block",
                        _migrationResult.JobId, originalValue.Id, propertyDefinition.Name);
                    return null;
                }
            }

            if (!mappings.TryGetValue(originalValue.Id, out updatedAssetId))
            {
                _logger.LogWarning("{JobId} - Mapping still missing after migration attempt for media id={MediaId} on inline block",
                    _migrationResult.JobId, originalValue.Id);
                return null;
            }

            // A mapping alone is not enough: the media id must also appear in MigratedItems, and
            // the first entry with that OriginalFileId is used.
            var migratedMedia = _migrationResult.MigratedItems.FirstOrDefault(x => x.OriginalFileId == originalValue.Id);
            if (migratedMedia == null)
            {
                _logger.LogWarning("{JobId} - Migration result not found for mapped (media id={MediaId}) on inline block",
                                   _migrationResult.JobId,
                                   originalValue.Id);
                return null;
            }

            // The effects are materialised once, then used both as strings in the usage record and
            // for building the new reference.
            var originalEffects = originalValue.Effects.ToList();

            // The usage points at the version-less reference, so ContentLink and the edit URL
            // identify the content item rather than one version. For page "Home", area "Main" and
            // block property "Image", ContentName is "Home > Main" and PropertyName is
            // "Main.Image".
            var contentReference = parentContent.ContentLink.ToReferenceWithoutVersion();
            var propertyUsageData = new ImageVaultAssetUsage
            {
                ContentLink = contentReference.ToString(),
                ContentName = parentContent.Name + " > " + parentPropertyDefinition.Name,
                ContentUrl = PageEditing.GetEditUrl(contentReference),
                Effects = originalEffects.Select(x => x.ToString()),
                Language = parentContent.LanguageBranch(),
                PropertyName = parentPropertyDefinition.Name + "." + propertyDefinition.Name,
                PropertyType = PropertyUsageType.ContentAreaInlineBlock,
            };

            // The usage is added to the migrated item before the skip and dry-run checks, so it is
            // recorded whatever the outcome.
            migratedMedia.AddUsage(propertyUsageData);

            // This test reads the target property named by the matcher, not the source media
            // property.
            if (settings.SkipAlreadyMappedProperties)
            {
                var propertyValue = blockData.Property.Get(updatedPropertyName);

                if (propertyValue != null && !propertyValue.IsNull)
                {
                    propertyUsageData.PropertyMigrationStatus = PropertyMigrationStatus.Skipped;
                    _logger.LogInformation("{JobId} - Property {PropertyName} on inline block already has a value, skipping (SkipAlreadyMappedProperties=true)",
                                           _migrationResult.JobId,
                                           updatedPropertyName);
                    return propertyUsageData;
                }
            }

            // A dry run returns before anything is written, after the usage has been recorded.
            if (settings.DryRun)
            {
                propertyUsageData.PropertyMigrationStatus = PropertyMigrationStatus.DryRun;
                _logger.LogInformation("{JobId} - DryRun: would update property {PropertyName} on inline block -> {NewImageVaultId}",
                                       _migrationResult.JobId,
                                       updatedPropertyName,
                                       updatedAssetId);
                return propertyUsageData;
            }

            try
            {
                // A null ContentReference means the reference could not be built; the updater's
                // message and status are copied onto the usage.
                var updateResult = _cmsPropertyUpdater.GetUpdatedMediaReference(settings.TargetType,
                    originalValue,
                    migratedMedia,
                    settings.FolderId,
                    originalEffects,
                    vaults);
                if (updateResult.ContentReference == null)
                {
                    propertyUsageData.ErrorMessage = updateResult.Message;
                    propertyUsageData.PropertyMigrationStatus = updateResult.PropertyMigrationStatus;
                    return propertyUsageData;
                }

                // The block is found again by its index among the parent's inline items. The new
                // reference is set only on the in-memory content area value, and this method does
                // not save the content.
                var contentArea = (ContentArea)parentContent.Property[parentPropertyDefinition.Name].Value;
                var block = contentArea.Items.Where(x => x.InlineBlock != null).ToArray()[index].InlineBlock;
                block.Property[updatedPropertyName].Value = updateResult.ContentReference;
                propertyUsageData.PropertyMigrationStatus = PropertyMigrationStatus.Success;

                _logger.LogInformation("{JobId} - Updated property {PropertyName} on contentLink {ContentReference}",
                                       _migrationResult.JobId,
                                       propertyDefinition.Name,
                                       contentReference);
            }
            catch (Exception exception)
            {
                // Any exception becomes Exception status with the full exception text as
                // ErrorMessage, and the usage is still returned.
                _logger.LogError(exception, "{JobId} - Error updating property {PropertyName}", _migrationResult.JobId, propertyDefinition.Name);
                propertyUsageData.ErrorMessage = exception.ToString();
                propertyUsageData.PropertyMigrationStatus = PropertyMigrationStatus.Exception;
            }

            return propertyUsageData;
        }
    }
}
