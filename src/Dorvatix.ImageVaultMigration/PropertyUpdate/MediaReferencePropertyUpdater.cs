/*
 * Migrates ImageVault media references stored directly as properties of a content item, writing
 * each migrated asset into the target property named by the model's migration attribute. For every
 * media property it checks the mapping and migrates the asset on demand when a CMS source node is
 * configured. It then attaches a usage to the matching entry in migrationResult.MigratedItems and
 * either skips, dry-runs or sets the new reference on the item. The mappings dictionary is shared
 * with the migrator, which adds entries during on-demand migration.
 */
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Editor;
using Dorvatix.ImageVaultMigration.Controllers;
using Dorvatix.ImageVaultMigration.Service;
using ImageVault.Common.Data;
using ImageVault.Common.Data.Effects;
using ImageVault.EPiServer;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorvatix.ImageVaultMigration.PropertyUpdate
{
    public class MediaReferencePropertyUpdater : IPropertyUpdater
    {
        /// <summary>
        /// Job-wide result: its JobId prefixes log lines, and its MigratedItems receive the usages.
        /// </summary>
        private readonly MigrationResult migrationResult;
        private readonly CmsPropertyUpdater cmsPropertyUpdater;
        private readonly ImageVaultPropertyScanner imageVaultPropertyScanner;
        private readonly ImageVaultMediaItemMigrator imageVaultMediaItemMigrator;
        private readonly PropertyMatcher propertyMatcher;
        private readonly ILogger<MediaReferencePropertyUpdater> logger;

        public MediaReferencePropertyUpdater(MigrationResult migrationResult, CmsPropertyUpdater cmsPropertyUpdater, ImageVaultPropertyScanner imageVaultPropertyScanner, ImageVaultMediaItemMigrator imageVaultMediaItemMigrator, PropertyMatcher propertyMatcher, ILogger<MediaReferencePropertyUpdater> logger)
        {
            this.migrationResult = migrationResult;
            this.cmsPropertyUpdater = cmsPropertyUpdater;
            this.imageVaultPropertyScanner = imageVaultPropertyScanner;
            this.imageVaultMediaItemMigrator = imageVaultMediaItemMigrator;
            this.propertyMatcher = propertyMatcher;
            this.logger = logger;
        }

        /// <summary>
        /// Returns every recorded usage whatever its status. Properties dropped before a usage is
        /// created leave no trace except in the log.
        /// </summary>
        public PropertyUpdaterResult UpdateProperties(IContent contentItem, Dictionary<int, string> mappings, MigrationSettings settings, IList<Vault> vaults)
        {
            var contentMediaProperties = imageVaultPropertyScanner.GetMediaReferenceProperties(contentItem.ContentTypeID);
            // A content type with no media reference properties yields an empty result before
            // anything is logged.
            if (!contentMediaProperties.Properties.Any())
            {
                return PropertyUpdaterResult.Empty();
            }

            var contentLink = contentItem.ContentLink;
            logger.LogInformation($"{migrationResult.JobId} - Processing content item {contentLink}");

            // Values are read through ContentData, so other content is left untouched.
            if (!(contentItem is ContentData contentData))
            {
                return PropertyUpdaterResult.Empty();
            }

            var assetUsages = new List<ImageVaultAssetUsage>();

            foreach (var propertyDefinition in contentMediaProperties.Properties)
            {
                var originalValue = contentData.GetPropertyValue<MediaReference>(propertyDefinition.Name);

                // An unset media property has nothing to migrate.
                if (originalValue == null)
                {
                    continue;
                }

                // Shared, non-language-specific properties are only handled on the master language
                // branch, so each one is migrated once.
                if (!propertyDefinition.LanguageSpecific && !contentItem.IsMasterLanguageBranch())
                {
                    continue;
                }

                var contentTypePropertyName = propertyMatcher.GetUpdatedPropertyName(contentMediaProperties.ContentType, propertyDefinition);
                // A null target name marks a property without a migration attribute, and such
                // properties are skipped.
                var hasMigrationAttribute = contentTypePropertyName != null;
                if (!hasMigrationAttribute)
                {
                    logger.LogInformation($"{migrationResult.JobId} - Property {propertyDefinition.Name} on {contentLink} skipped (attribute mode w/o attribute)");
                    continue;
                }

                if (!mappings.TryGetValue(originalValue.Id, out var _))
                {
                    if (settings.MigrateFromCMSNode != null)
                    {
                        logger.LogInformation($"{migrationResult.JobId} - On-demand migrating media id={originalValue.Id} for content {contentLink} property {propertyDefinition.Name}");
                        // hasMappedProperty receives hasMigrationAttribute, which is always true
                        // at this point because properties without a target were skipped above.
                        imageVaultMediaItemMigrator.MigrateItem(settings.TargetType, originalValue.Id, settings.FolderId, mappings, settings.MatchAssetsByName, settings.DryRun, hasMappedProperty: hasMigrationAttribute, vaults);
                    }
                    else
                    {
                        logger.LogInformation($"{migrationResult.JobId} - No mapping for media id={originalValue.Id} (vault mode), skipping property {propertyDefinition.Name} on {contentLink}");
                        continue;
                    }
                }

                // Confirms the mapping now exists and supplies the new asset id used in the
                // dry-run log.
                if (!mappings.TryGetValue(originalValue.Id, out var updatedAssetId))
                {
                    logger.LogWarning($"{migrationResult.JobId} - Mapping still missing after migration attempt for media id={originalValue.Id} on {contentLink}");
                    continue;
                }

                // The first migrated item with the same original file id receives the usage.
                // Without one, the property is skipped.
                var migrationResultItem = migrationResult.MigratedItems.FirstOrDefault(x => x.OriginalFileId == originalValue.Id);
                if (migrationResultItem == null)
                {
                    logger.LogWarning($"{migrationResult.JobId} - Migration result not found for mapped (media id={originalValue.Id}) on {contentLink}");
                    continue;
                }

                // Effects are materialised once and used both for the usage report and when
                // building the new reference.
                var originalEffects = originalValue.Effects.ToList();

                var assetUsage = new ImageVaultAssetUsage
                {
                    ContentLink = contentLink.ToString(),
                    ContentName = contentItem.Name,
                    ContentUrl = PageEditing.GetEditUrl(contentLink),
                    Effects = originalEffects.Select(x => x.ToString()),
                    Language = contentItem.LanguageBranch(),
                    PropertyName = propertyDefinition.Name,
                    PropertyType = PropertyUsageType.MediaReference
                };
                // The usage is attached and collected before the skip and dry-run checks, so every
                // outcome from here on is reported.
                migrationResultItem.AddUsage(assetUsage);
                assetUsages.Add(assetUsage);

                if (settings.SkipAlreadyMappedProperties)
                {
                    // Only an existing target that holds a value counts as already mapped.
                    var existing = contentData.Property.Get(contentTypePropertyName);
                    if (existing != null && !existing.IsNull)
                    {
                        assetUsage.PropertyMigrationStatus = PropertyMigrationStatus.Skipped;
                        logger.LogInformation($"{migrationResult.JobId} - Property {contentTypePropertyName} on {contentLink} already has a value, skipping (SkipAlreadyMappedProperties=true)");
                        continue;
                    }
                }

                if (settings.DryRun)
                {
                    assetUsage.PropertyMigrationStatus = PropertyMigrationStatus.DryRun;
                    logger.LogInformation($"{migrationResult.JobId} - DryRun: would update property {contentTypePropertyName} on {contentLink} -> {updatedAssetId}");
                    continue;
                }

                try
                {
                    var updatedPropertyValue = cmsPropertyUpdater.GetUpdatedMediaReference(settings.TargetType, originalValue, migrationResultItem, settings.FolderId, originalEffects, vaults);
                    // A null result is only logged, leaving the usage without a success status.
                    if (updatedPropertyValue == null)
                    {
                        logger.LogWarning($"{migrationResult.JobId} - Failed to resolve migrated asset content link for media id={originalValue.Id} on {contentLink}");
                        continue;
                    }

                    // The value is set on the in-memory item only; this method does not save it.
                    contentItem.SetPropertyValue(contentTypePropertyName, updatedPropertyValue.ContentReference);
                    assetUsage.PropertyMigrationStatus = PropertyMigrationStatus.Success;

                    logger.LogInformation($"{migrationResult.JobId} - Updated property {contentTypePropertyName} on {contentLink} to {updatedPropertyValue.ContentReference}");
                }
                catch (System.ComponentModel.DataAnnotations.ValidationException ex)
                {
                    logger.LogError(ex, $"{migrationResult.JobId} - Error updating property {propertyDefinition.Name} on {contentLink}");
                    assetUsage.ErrorMessage = ex.ToString();
                    assetUsage.PropertyMigrationStatus = PropertyMigrationStatus.ValidationException;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, $"{migrationResult.JobId} - Error updating property {propertyDefinition.Name} on {contentLink}");
                    migrationResultItem.ErrorMessage = ex.ToString();
                    migrationResultItem.AssetMigrationResultType = ImageVaultMigrationResultType.Exception;
                }
            }

            return new PropertyUpdaterResult(assetUsages, false);
        }
    }
}
