/*
 * Rewrites image references held in blocks that are embedded as properties of a content item.
 * UpdateProperties lists the item's block properties from the property scanner, and for each
 * non-null block ProcessBlockAsProperty looks up the block's media reference properties and hands
 * them to ProcessMediaReferenceProperty. That method resolves the source image id through the
 * shared id-to-file mappings, migrating the image on demand when a CMS node is configured. It then
 * records a usage on the matching entry in the shared MigrationResult and writes the new reference
 * into the target property unless skip or dry-run settings stop it.
 */
using Dorvatix.ImageVaultMigration.Controllers;
using Dorvatix.ImageVaultMigration.Service;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Editor;
using ImageVault.EPiServer;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorvatix.ImageVaultMigration.PropertyUpdate;

public class BlockAsPropertyPropertyUpdater : IPropertyUpdater
{
    /// <summary>
    /// Shared for the job: it supplies the JobId that starts every log line and the MigratedItems
    /// list that usages are attached to.
    /// </summary>
    private MigrationResult _migrationResult;
    private CmsPropertyUpdater _cmsPropertyUpdater;
    private ImageVaultPropertyScanner _imageVaultPropertyScanner;
    private ImageVaultMediaItemMigrator _imageVaultMediaItemMigrator;
    private PropertyMatcher _propertyMatcher;
    private ILogger<BlockAsPropertyPropertyUpdater> _logger;

    public BlockAsPropertyPropertyUpdater(
        MigrationResult migrationResult,
        CmsPropertyUpdater cmsPropertyUpdater,
        ImageVaultPropertyScanner imageVaultPropertyScanner,
        ImageVaultMediaItemMigrator imageVaultMediaItemMigrator,
        PropertyMatcher propertyMatcher,
        ILogger<BlockAsPropertyPropertyUpdater> logger)
    {
        _migrationResult = migrationResult;
        _cmsPropertyUpdater = cmsPropertyUpdater;
        _imageVaultPropertyScanner = imageVaultPropertyScanner;
        _imageVaultMediaItemMigrator = imageVaultMediaItemMigrator;
        _propertyMatcher = propertyMatcher;
        _logger = logger;
    }

    /// <summary>
    /// Returns an empty result when the content type has no block properties or the item is not
    /// ContentData; otherwise each block contributes at most one usage.
    /// </summary>
    public PropertyUpdaterResult UpdateProperties(
        IContent contentItem,
        Dictionary<int, string> mappings,
        MigrationSettings settings,
        IList<ImageVault.Common.Data.Vault> vaults)
    {
        ContentTypeWithImageVaultProperties? contentTypeWithImageVaultProperties = _imageVaultPropertyScanner.GetBlockAsProperties(contentItem.ContentTypeID);
        if (!contentTypeWithImageVaultProperties.Properties.Any())
        {
            return PropertyUpdaterResult.Empty();
        }

        _logger.LogInformation($"{_migrationResult.JobId} - Processing content item {contentItem.ContentLink}");

        ContentData? contentData = contentItem as ContentData;
        if (contentData is null)
        {
            return PropertyUpdaterResult.Empty();
        }

        List<ImageVaultAssetUsage> usages = new();
        foreach (PropertyDefinition? propertyDefinition in contentTypeWithImageVaultProperties.Properties)
        {
            // A block property left unset comes back null and is logged and passed over rather
            // than treated as an error.
            BlockData? blockData = contentData.GetPropertyValue<BlockData>(propertyDefinition.Name);
            if (blockData is null)
            {
                _logger.LogInformation($"{_migrationResult.JobId} - BlockAsProperty property {propertyDefinition.Name} on {contentItem.ContentLink} is null");
                continue;
            }

            ImageVaultAssetUsage? usage = ProcessBlockAsProperty(blockData, contentItem, propertyDefinition, mappings, settings, vaults);
            if (usage is not null)
            {
                usages.Add(usage);
            }
        }
        // Only Success usages are returned; Skipped, DryRun and failed usages are dropped here but
        // stay attached to their migrated item through AddUsage.
        return new(usages.Where(x => x.PropertyMigrationStatus == PropertyMigrationStatus.Success), false);
    }

    private ImageVaultAssetUsage? ProcessBlockAsProperty(
        BlockData blockData,
        IContent parentContent,
        PropertyDefinition parentPropertyDefinition,
        Dictionary<int, string> mappings,
        MigrationSettings settings,
        IList<ImageVault.Common.Data.Vault> vaults)
    {
        ContentTypeWithImageVaultProperties? mediaReferenceProperties = _imageVaultPropertyScanner.GetMediaReferenceProperties(blockData.ContentTypeID);
        if (mediaReferenceProperties is not null)
        {
            // Returns on the first property that yields a usage, so further media reference
            // properties on the same block are not visited; a null usage (unset value, no target
            // attribute, wrong language, no mapping) moves on to the next property.
            foreach (PropertyDefinition? propertyDefinition in mediaReferenceProperties.Properties)
            {
                ImageVaultAssetUsage? usage = ProcessMediaReferenceProperty(blockData, propertyDefinition, parentContent, parentPropertyDefinition, mappings, settings, vaults);
                if (usage is not null)
                {
                    return usage;
                }
            }
        }

        return null;
    }

    private ImageVaultAssetUsage? ProcessMediaReferenceProperty(
        BlockData blockData,
        PropertyDefinition propertyDefinition,
        IContent parentContent,
        PropertyDefinition parentPropertyDefinition,
        Dictionary<int, string> mappings,
        MigrationSettings settings,
        IList<ImageVault.Common.Data.Vault> vaults)
    {
        // Id identifies the source image and is the key into mappings; Effects carries the edits
        // applied to that image.
        MediaReference originalValue = blockData.GetPropertyValue<MediaReference>(propertyDefinition.Name);
        if (originalValue is null)
        {
            return null;
        }

        ContentTypeWithImageVaultProperties? mediaReferencePropertyInfo = _imageVaultPropertyScanner.GetMediaReferenceProperties(blockData.ContentTypeID);
        if (mediaReferencePropertyInfo is null)
        {
            return null;
        }

        // Resolves the name of the block property that receives the new reference; the value is
        // read from one property and written to this other one.
        string? updatedPropertyName = _propertyMatcher.GetUpdatedPropertyName(
            mediaReferencePropertyInfo.ContentType,
            propertyDefinition);

        if (updatedPropertyName is null)
        {
            _logger.LogInformation($"{_migrationResult.JobId} - Property {propertyDefinition.Name} on inline block skipped (attribute mode w/o attribute)");
            return null;
        }

        // Values shared across languages are only handled while the master language branch is
        // processed, so a property that is not language specific is migrated once rather than once
        // per translation.
        if (!propertyDefinition.LanguageSpecific && !parentContent.IsMasterLanguageBranch())
        {
            // Not a translatable content, and we're not doing default language on page
            return null;
        }

        // Check if mapping exists for this media reference: If settings.MigrateFromCMSNode is set, we support on-demand migration of media items
        if (!mappings.TryGetValue(originalValue.Id, out string? destinationFileId))
        {
            if (settings.MigrateFromCMSNode is not null)
            {
                // On-demand migration for inline blocks: migrate the media item and add to mappings
                _logger.LogInformation($"{_migrationResult.JobId} - On-demand migrating media id={originalValue.Id} for inline block in {parentContent.ContentLink} property {parentPropertyDefinition.Name}");

                // MigrateItem gets the same mappings dictionary and is expected to add the new id
                // to it; the second lookup below confirms whether it did.
                _imageVaultMediaItemMigrator.MigrateItem(
                    settings.TargetType,
                    originalValue.Id,
                    settings.FolderId,
                    mappings,
                    settings.MatchAssetsByName,
                    settings.DryRun,
                    hasMappedProperty: true,
                    vaults);
            }
            else
            {
                // Vault mode: no mapping file, on-demand migration not supported
                _logger.LogInformation($"{_migrationResult.JobId} - No mapping for media id={originalValue.Id} (vault mode), skipping property {propertyDefinition.Name} on inline block");
                return null;
            }
        }

        // Re-check mapping after potential on-demand migration
        if (!mappings.TryGetValue(originalValue.Id, out destinationFileId))
        {
            _logger.LogWarning($"{_migrationResult.JobId} - Mapping still missing after migration attempt for media id={originalValue.Id} on inline block");
            return null;
        }

        // The reference written later is built from this entry's NewFileId; destinationFileId from
        // the mappings only appears in the dry-run log.
        ImageVaultMigrationResult? newMediaItem = _migrationResult.MigratedItems.FirstOrDefault(x => x.OriginalFileId == originalValue.Id);
        if (newMediaItem is null)
        {
            _logger.LogWarning($"{_migrationResult.JobId} - Migration result not found for mapped (media id={originalValue.Id}) on inline block");
            return null;
        }

        // Materialised once because the list is both stored on the usage and passed to
        // GetUpdatedMediaReference, where an empty list means the plain migrated file is used.
        List<ImageVault.Common.Data.Effects.Effect> imageVaultEffects = originalValue.Effects.ToList();

        ContentReference parentContentReference = parentContent.ContentLink.ToReferenceWithoutVersion();
        // Example: parent page Start with block property Hero holding media property Image gives
        // ContentName "Start > Hero" and PropertyName "Hero.Image"; ContentLink has no version
        // part, so usages from different versions share one link.
        ImageVaultAssetUsage usage = new()
        {
            ContentLink = parentContentReference.ToString(),
            ContentName = parentContent.Name + " > " + parentPropertyDefinition.Name,
            ContentUrl = PageEditing.GetEditUrl(parentContentReference),
            Effects = imageVaultEffects.Select(x => x.ToString()),
            Language = parentContent.LanguageBranch(),
            PropertyName = parentPropertyDefinition.Name + "." + propertyDefinition.Name, // Include nested block name for clarity
            PropertyType = PropertyUsageType.BlockAsProperty
        };
        // Attached before the skip and dry-run checks, so every outcome below is recorded on the
        // migrated item; later status changes show there because the same object is updated.
        newMediaItem.AddUsage(usage);

        // SKIP IF VALUE IS ALREADY SET
        if (settings.SkipAlreadyMappedProperties)
        {
            // Checks the target property rather than the source property, so a block that already
            // holds a rewritten value is left alone.
            PropertyData? existingProperty = blockData.Property.Get(updatedPropertyName);
            if (existingProperty is not null && !existingProperty.IsNull)
            {
                usage.PropertyMigrationStatus = PropertyMigrationStatus.Skipped;
                _logger.LogInformation($"{_migrationResult.JobId} - Property {updatedPropertyName} on inline block already has a value, skipping (SkipAlreadyMappedProperties=true)");
                return usage;
            }
        }

        // Complete dry run without actually making changes
        if (settings.DryRun)
        {
            usage.PropertyMigrationStatus = PropertyMigrationStatus.DryRun;
            _logger.LogInformation($"{_migrationResult.JobId} - DryRun: would update property {updatedPropertyName} on inline block -> {destinationFileId}");
            return usage;
        }

        try
        {
            // Set new value on block
            UpdatePropertyResult updatedRefResult = _cmsPropertyUpdater.GetUpdatedMediaReference(
                settings.TargetType,
                originalValue,
                newMediaItem,
                settings.FolderId,
                imageVaultEffects,
                vaults);

            // A null reference means the target file could not be found or created, and its
            // message and status are passed on; a Skipped result still carries an existing file's
            // reference, falls through to the assignment and ends as Success.
            if (updatedRefResult.ContentReference is null)
            {
                usage.ErrorMessage = updatedRefResult.Message;
                usage.PropertyMigrationStatus = updatedRefResult.PropertyMigrationStatus;
                return usage;
            }

            // Get fresh copy of block content data to avoid "read-only" error
            BlockData blockDataCopy = (BlockData)parentContent.Property[parentPropertyDefinition.Name].Value;
            // The new reference is set on the parent's property value and nothing is saved here,
            // so persisting the parent content is left to code outside this class.
            blockDataCopy.Property[updatedPropertyName].Value = updatedRefResult.ContentReference;
            usage.PropertyMigrationStatus = PropertyMigrationStatus.Success;
            _logger.LogInformation($"{_migrationResult.JobId} - Updated property {propertyDefinition.Name} on contentLink {parentContentReference}");
        }
        catch (Exception ex)
        {
            // Any exception is recorded on the usage as Exception with its full text, so one
            // failing property does not stop the others.
            _logger.LogError(ex, $"{_migrationResult.JobId} - Error updating property {propertyDefinition.Name}");
            usage.ErrorMessage = ex.ToString();
            usage.PropertyMigrationStatus = PropertyMigrationStatus.Exception;
        }

        return usage;
    }
}
