/*
 * Migrates ImageVault media references held inside lists of blocks stored as a property on a
 * content item, and writes each migrated asset into a target property on the same block.
 * UpdateProperties walks the list properties of the item's type. ProcessListOfBlockAsProperty
 * pairs each media property of the block type with each block and its position.
 * ProcessMediaReferenceProperty resolves the mapping, migrates the asset on demand, records a
 * usage and writes the new reference. The mappings dictionary and migrationResult are shared
 * state: on-demand migration adds entries to mappings, and usages are attached to entries in
 * migrationResult.MigratedItems, which must already hold an entry for the original file id.
 */
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Editor;
using Dorvatix.ImageVaultMigration.Controllers;
using Dorvatix.ImageVaultMigration.Service;
using ImageVault.Common.Data;
using ImageVault.EPiServer;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorvatix.ImageVaultMigration.PropertyUpdate
{
    public class ListOfBlockAsPropertyUpdater : IPropertyUpdater
    {
        /// <summary>
        /// Job-wide result: its JobId prefixes every log line, and its MigratedItems are where each
        /// usage is attached.
        /// </summary>
        private readonly MigrationResult migrationResult;
        private readonly CmsPropertyUpdater cmsPropertyUpdater;
        private readonly ImageVaultPropertyScanner imageVaultPropertyScanner;
        private readonly ImageVaultMediaItemMigrator imageVaultMediaItemMigrator;
        private readonly PropertyMatcher propertyMatcher;
        private readonly ILogger<ListOfBlockAsPropertyUpdater> logger;

        public ListOfBlockAsPropertyUpdater(MigrationResult migrationResult, CmsPropertyUpdater cmsPropertyUpdater, ImageVaultPropertyScanner imageVaultPropertyScanner, ImageVaultMediaItemMigrator imageVaultMediaItemMigrator, PropertyMatcher propertyMatcher, ILogger<ListOfBlockAsPropertyUpdater> logger)
        {
            this.migrationResult = migrationResult;
            this.cmsPropertyUpdater = cmsPropertyUpdater;
            this.imageVaultPropertyScanner = imageVaultPropertyScanner;
            this.imageVaultMediaItemMigrator = imageVaultMediaItemMigrator;
            this.propertyMatcher = propertyMatcher;
            this.logger = logger;
        }

        /// <summary>
        /// Returns only the usages whose write succeeded. Skipped, dry-run, failed and exception
        /// usages are still attached to their migrated items but are left out of the result.
        /// </summary>
        public PropertyUpdaterResult UpdateProperties(IContent contentItem, Dictionary<int, string> mappings, MigrationSettings settings, IList<Vault> vaults)
        {
            var contentTypeWithImageVaultProperties = imageVaultPropertyScanner.GetListOfBlockAsProperties(contentItem.ContentTypeID);

            // A content type with no list-of-block properties yields an empty result before
            // anything is logged.
            if (!contentTypeWithImageVaultProperties.Properties.Any())
            {
                return PropertyUpdaterResult.Empty();
            }

            logger.LogInformation($"{migrationResult.JobId} - Processing content item {contentItem.ContentLink}");

            // Property values are read through ContentData, so content that is not ContentData is
            // left untouched.
            if (!(contentItem is ContentData contentData))
            {
                return PropertyUpdaterResult.Empty();
            }

            var allAssetUsages = new List<ImageVaultAssetUsage>();

            foreach (var propertyDefinition in contentTypeWithImageVaultProperties.Properties)
            {
                var blockDataList = contentData.GetPropertyValue<IEnumerable<BlockData>>(propertyDefinition.Name);
                // An unset list property has no blocks to inspect, so it is logged and skipped.
                if (blockDataList == null)
                {
                    logger.LogInformation($"{migrationResult.JobId} - ListOfBlockAsProperty property {propertyDefinition.Name} on {contentItem.ContentLink} is null");
                    continue;
                }

                // Properties shared across languages are only handled on the master language
                // branch, so each shared value is migrated once rather than once per translation.
                if (!propertyDefinition.LanguageSpecific && !contentItem.IsMasterLanguageBranch())
                {
                    continue;
                }

                var blockUsages = ProcessListOfBlockAsProperty(blockDataList, contentItem, propertyDefinition, mappings, settings, vaults);

                allAssetUsages.AddRange(blockUsages);
            }

            return new PropertyUpdaterResult(allAssetUsages.Where(x => x.PropertyMigrationStatus == PropertyMigrationStatus.Success), false);
        }

        /// <summary>
        /// Collects one usage per non-null media reference per block, ordered by media property
        /// first and block position second.
        /// </summary>
        private List<ImageVaultAssetUsage> ProcessListOfBlockAsProperty(
            IEnumerable<BlockData> listOfBlockData,
            IContent parentContent,
            PropertyDefinition parentPropertyDefinition,
            Dictionary<int, string> mappings,
            MigrationSettings settings,
            IList<Vault> vaults)
        {
            // The media properties come from the first block's content type and are applied to
            // every block in the list. An empty list gives a null type id, no media properties and
            // an empty result.
            var blockContentTypeId = listOfBlockData.FirstOrDefault()?.ContentTypeID;
            var mediaReferenceProperties = blockContentTypeId.HasValue
                ? imageVaultPropertyScanner.GetMediaReferenceProperties(blockContentTypeId.Value)
                : null;

            var allUsages = new List<ImageVaultAssetUsage>();

            if (mediaReferenceProperties != null)
            {
                foreach (var propertyDefinition in mediaReferenceProperties.Properties)
                {
                    // The index restarts for each media property because it is the block's
                    // position in the list, which is used later to find the same block again when
                    // writing. For three blocks, the second one is processed with index 1.
                    int index = 0;
                    foreach (var blockData in listOfBlockData)
                    {
                        var usage = ProcessMediaReferenceProperty(
                            blockData,
                            index++,
                            propertyDefinition,
                            parentContent,
                            parentPropertyDefinition,
                            mappings,
                            settings,
                            vaults);

                        if (usage != null)
                        {
                            allUsages.Add(usage);
                        }
                    }
                }
            }

            return allUsages;
        }

        /// <summary>
        /// Returns null when the block has nothing to migrate or cannot be mapped. Otherwise it
        /// returns a usage whose status tells whether the property was skipped, dry-run, written or
        /// failed.
        /// </summary>
        private ImageVaultAssetUsage ProcessMediaReferenceProperty(
            BlockData blockData,
            int index,
            PropertyDefinition propertyDefinition,
            IContent parentContent,
            PropertyDefinition parentPropertyDefinition,
            Dictionary<int, string> mappings,
            MigrationSettings settings,
            IList<Vault> vaults)
        {
            MediaReference originalValue = blockData.GetPropertyValue<MediaReference>(propertyDefinition.Name);

            if (originalValue == null)
            {
                return null;
            }

            // The block's own content type is fetched here because the matcher needs its
            // ContentType to resolve the target property through the model attribute.
            var mediaReferenceProperties = imageVaultPropertyScanner.GetMediaReferenceProperties(blockData.ContentTypeID);
            if (mediaReferenceProperties == null)
            {
                return null;
            }

            // A null name means the source property has no migration target, so nothing is
            // recorded for it.
            var contentTypePropertyName = propertyMatcher.GetUpdatedPropertyName(mediaReferenceProperties.ContentType, propertyDefinition);
            if (contentTypePropertyName == null)
            {
                logger.LogInformation($"{migrationResult.JobId} - Property {propertyDefinition.Name} on inline block skipped (attribute mode w/o attribute)");
                return null;
            }

            // When no mapping exists, on-demand migration is only attempted if a CMS source node
            // is configured. The migrator receives the shared mappings dictionary, and the second
            // lookup below checks whether it now holds an entry.
            if (!mappings.TryGetValue(originalValue.Id, out var _))
            {
                if (settings.MigrateFromCMSNode != null)
                {
                    logger.LogInformation($"{migrationResult.JobId} - On-demand migrating media id={originalValue.Id} for inline block in {parentContent.ContentLink} property {parentPropertyDefinition.Name}");
                    imageVaultMediaItemMigrator.MigrateItem(settings.TargetType, originalValue.Id, settings.FolderId, mappings, settings.MatchAssetsByName, settings.DryRun, hasMappedProperty: true, vaults);
                }
                else
                {
                    logger.LogInformation($"{migrationResult.JobId} - No mapping for media id={originalValue.Id} (vault mode), skipping property {propertyDefinition.Name} on inline block");
                    return null;
                }
            }

            // This lookup also supplies the new asset id, which is only used in the dry-run log
            // line.
            if (!mappings.TryGetValue(originalValue.Id, out var updatedAssetId))
            {
                logger.LogWarning($"{migrationResult.JobId} - Mapping still missing after migration attempt for media id={originalValue.Id} on inline block");
                return null;
            }

            // The first migrated item with a matching original file id carries the report for this
            // asset. Without one, there is nowhere to attach the usage.
            var migrationResultItem = migrationResult.MigratedItems.FirstOrDefault(x => x.OriginalFileId == originalValue.Id);
            if (migrationResultItem == null)
            {
                logger.LogWarning($"{migrationResult.JobId} - Migration result not found for mapped (media id={originalValue.Id}) on inline block");
                return null;
            }

            var originalEffects = originalValue.Effects.ToList();

            // The link is stored without a version, so the usage points at the content item rather
            // than one saved version.
            var contentLink = parentContent.ContentLink.ToReferenceWithoutVersion();
            var assetUsage = new ImageVaultAssetUsage
            {
                ContentLink = contentLink.ToString(),
                ContentName = parentContent.Name + " > " + parentPropertyDefinition.Name,
                ContentUrl = PageEditing.GetEditUrl(contentLink),
                Effects = originalEffects.Select(x => x.ToString()),
                Language = parentContent.LanguageBranch(),
                PropertyName = parentPropertyDefinition.Name + "." + propertyDefinition.Name,
                PropertyType = PropertyUsageType.ListOfBlockAsProperty
            };
            // The usage is attached before the skip and dry-run checks, so every outcome appears
            // in the report.
            migrationResultItem.AddUsage(assetUsage);

            if (settings.SkipAlreadyMappedProperties)
            {
                // Only a target that exists and holds a value counts as already mapped. A missing
                // or empty target is written.
                var existing = blockData.Property.Get(contentTypePropertyName);
                if (existing != null && !existing.IsNull)
                {
                    assetUsage.PropertyMigrationStatus = PropertyMigrationStatus.Skipped;
                    logger.LogInformation($"{migrationResult.JobId} - Property {contentTypePropertyName} on inline block already has a value, skipping (SkipAlreadyMappedProperties=true)");
                    return assetUsage;
                }
            }

            if (settings.DryRun)
            {
                assetUsage.PropertyMigrationStatus = PropertyMigrationStatus.DryRun;
                logger.LogInformation($"{migrationResult.JobId} - DryRun: would update property {contentTypePropertyName} on inline block -> {updatedAssetId}");
                return assetUsage;
            }

            try
            {
                // When the returned reference is null, the updater's message and status are copied
                // onto the usage instead of writing anything.
                var updatedPropertyValue = cmsPropertyUpdater.GetUpdatedMediaReference(settings.TargetType, originalValue, migrationResultItem, settings.FolderId, originalEffects, vaults);
                if (updatedPropertyValue.ContentReference == null)
                {
                    assetUsage.ErrorMessage = updatedPropertyValue.Message;
                    assetUsage.PropertyMigrationStatus = updatedPropertyValue.PropertyMigrationStatus;
                    return assetUsage;
                }

                // The block list is read again from the parent's property, and the target is set
                // on the block at the recorded index.
                var updatedBlocks = ((IEnumerable<BlockData>)parentContent.Property[parentPropertyDefinition.Name].Value).ToArray();
                updatedBlocks[index].Property[contentTypePropertyName].Value = updatedPropertyValue.ContentReference;
                assetUsage.PropertyMigrationStatus = PropertyMigrationStatus.Success;

                logger.LogInformation($"{migrationResult.JobId} - Updated property {propertyDefinition.Name} on contentLink {contentLink}");
            }
            catch (Exception ex)
            {
                // Any failure is kept on this usage as an Exception status with the full exception
                // text, so the remaining blocks are still processed.
                logger.LogError(ex, $"{migrationResult.JobId} - Error updating property {propertyDefinition.Name}");
                assetUsage.ErrorMessage = ex.ToString();
                assetUsage.PropertyMigrationStatus = PropertyMigrationStatus.Exception;
            }

            return assetUsage;
        }
    }
}
