/*
 * Rewrites ImageVault image references inside the XHTML rich-text properties of one content item
 * so that they point at migrated CMS media. For each XHTML property found by the scanner, single
 * or list, the HTML is parsed and every img whose src contains the ImageVault published-media path
 * is resolved through its data-mediaid and the shared mappings dictionary, which on-demand
 * migration can extend. A usage is then recorded on the matching item in
 * migrationResult.MigratedItems and the src is replaced with the new media URL. Changed values are
 * written to the target property chosen by the matcher, and dry runs record usages and counts
 * without touching content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Editor;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Dorvatix.ImageVaultMigration.Controllers;
using Dorvatix.ImageVaultMigration.Service;
using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using Vault = ImageVault.Common.Data.Vault;

namespace Dorvatix.ImageVaultMigration.PropertyUpdate;

public class XHtmlPropertyUpdater : IPropertyUpdater
{
    /// <summary>
    /// Holds the numeric ImageVault media id on an img tag; it is removed together with the old src
    /// once the image is rewritten.
    /// </summary>
    public const string DataMediaIDAttribute = "data-mediaid";

    /// <summary>
    /// Carries the outcome for one XhtmlString back from ProcessXhtmlContent to the single and list
    /// callers.
    /// </summary>
    private class XhtmlProcessResult
    {
        public XhtmlString UpdatedXhtml { get; init; }
        /// <summary>
        /// True only when at least one src was actually rewritten, which never happens in a dry
        /// run.
        /// </summary>
        public bool HasChanges { get; init; }
        /// <summary>
        /// Counts images rewritten, or in a dry run those that would be; skipped and failed images
        /// are not counted.
        /// </summary>
        public int MigratedImagesCount { get; init; }
        public List<ImageVaultAssetUsage> Usages { get; init; }
    }

    /// <summary>
    /// Shared job result: JobId prefixes every log line and MigratedItems is searched to attach
    /// usages.
    /// </summary>
    private readonly MigrationResult migrationResult;
    private readonly ImageVaultPropertyScanner xHtmlPropertyScanner;
    private readonly CmsPropertyUpdater cmsPropertyUpdater;
    private readonly IUrlResolver _urlResolver;
    private readonly ImageVaultMediaItemMigrator _mediaItemMigrator;
    private readonly PropertyMatcher _matcher;
    private readonly ILogger<XHtmlPropertyUpdater> logger;


    public XHtmlPropertyUpdater(MigrationResult migrationResult, ImageVaultPropertyScanner imageVaultPropertyScanner,
        CmsPropertyUpdater cmsPropertyUpdater, IUrlResolver urlResolver, ImageVaultMediaItemMigrator imageVaultMediaItemMigrator, PropertyMatcher propertyMatcher, ILogger<XHtmlPropertyUpdater> logger)
    {
        this.migrationResult = migrationResult;
        this.xHtmlPropertyScanner = imageVaultPropertyScanner;
        this.cmsPropertyUpdater = cmsPropertyUpdater;
        _urlResolver = urlResolver;
        _mediaItemMigrator = imageVaultMediaItemMigrator;
        _matcher = propertyMatcher;
        this.logger = logger;
    }

    /// <summary>
    /// Returns Empty when the content type has no XHTML properties, otherwise combines the usages
    /// of all properties and passes the CopyXhtmlPropertiesWithoutImagesToMigrate setting through
    /// with them.
    /// </summary>
    public PropertyUpdaterResult UpdateProperties(IContent contentItem, Dictionary<int, string> mappings,
        MigrationSettings settings, IList<Vault> vaults)
    {
        ContentTypeWithImageVaultProperties contentTypeWithXhtmlProperties =
            xHtmlPropertyScanner.GetXHtmlProperties(contentItem.ContentTypeID);
        if (!contentTypeWithXhtmlProperties.Properties.Any())
        {
            return PropertyUpdaterResult.Empty();
        }

        List<ImageVaultAssetUsage> usages = [];

        foreach (PropertyDefinition propertyDefinition in contentTypeWithXhtmlProperties.Properties)
        {
            // List-kind properties hold an IList<XhtmlString> and are handled item by item; all
            // others hold one XhtmlString.
            if (propertyDefinition.Kind == PropertyDefinitionKind.List)
            {
                usages.AddRange(ProcessXhtmlListProperty(contentItem, propertyDefinition, contentTypeWithXhtmlProperties.ContentType,
                    mappings, settings, vaults));
            }
            else
            {
                usages.AddRange(ProcessSingleXhtmlProperty(contentItem, propertyDefinition, contentTypeWithXhtmlProperties,
                    mappings, settings, vaults));
            }
        }

        return new PropertyUpdaterResult(usages, settings.CopyXhtmlPropertiesWithoutImagesToMigrate);
    }

    private IEnumerable<ImageVaultAssetUsage> ProcessXhtmlListProperty(IContent contentItem,
        PropertyDefinition propertyDefinition, ContentType contentType, Dictionary<int, string> mappings, MigrationSettings settings, IList<Vault> vaults)
    {
        IList<XhtmlString> xhtmlList =
            (contentItem as ContentData).GetPropertyValue<IList<XhtmlString>>(propertyDefinition.Name);

        if (xhtmlList == null || !xhtmlList.Any())
        {
            logger.LogInformation($"{migrationResult.JobId} - XHtml: List property {propertyDefinition.Name} on {contentItem.ContentLink} is null or empty, skipping");
            return Array.Empty<ImageVaultAssetUsage>();
        }

        // The matcher decides where the result is written and may return the source name itself;
        // null means the property is skipped entirely.
        string targetPropertyName = _matcher.GetUpdatedPropertyName(contentType, propertyDefinition);

        if (targetPropertyName == null)
        {
            logger.LogInformation($"{migrationResult.JobId} - List property {propertyDefinition.Name} on {contentItem.ContentLink} skipped (attribute mode w/o attribute)");

            return Array.Empty<ImageVaultAssetUsage>();
        }

        // The list is rebuilt in the original order, with unchanged items added as they were, so
        // that writing it back keeps every position intact.
        List<XhtmlString> updatedXhtmlList = [];
        bool hasAnyUpdates = false;
        int totalMigratedImagesCount = 0;
        List<ImageVaultAssetUsage> usages = [];

        // Process each XhtmlString in the list
        for (int i = 0; i < xhtmlList.Count; i++)
        {
            XhtmlString xhtmlItem = xhtmlList[i];

            // Null or empty entries are copied through unchanged so they are not lost when the
            // list is saved.
            if (xhtmlItem is null || xhtmlItem.IsEmpty)
            {
                logger.LogInformation($"{migrationResult.JobId} - XHtml: List item {i} in property {propertyDefinition.Name} on {contentItem.ContentLink} is null or empty, keeping original");
                updatedXhtmlList.Add(xhtmlItem);
                continue;
            }

            // Process this XhtmlString using shared logic
            XhtmlProcessResult itemResult = ProcessXhtmlContent(xhtmlItem, contentItem, propertyDefinition,
                targetPropertyName, mappings, settings, vaults, $"list item {i}");

            // Usages are collected for every item, including skipped, failed and dry-run ones,
            // whether or not the item changed.
            usages.AddRange(itemResult.Usages);

            if (itemResult.HasChanges)
            {
                updatedXhtmlList.Add(itemResult.UpdatedXhtml);
                hasAnyUpdates = true;
                totalMigratedImagesCount += itemResult.MigratedImagesCount;

                logger.LogInformation($"{migrationResult.JobId} - XHtml: Updated list item {i} with {itemResult.MigratedImagesCount} migrated image(s) in property {propertyDefinition.Name} on {contentItem.ContentLink}");
            }
            else
            {
                // The original item is kept; in a dry run its would-be count still feeds the
                // total, which only decides whether the log line below is written.
                updatedXhtmlList.Add(xhtmlItem);
                // In dry run mode, still count what we would have migrated
                if (settings.DryRun && itemResult.MigratedImagesCount > 0)
                {
                    totalMigratedImagesCount += itemResult.MigratedImagesCount;
                }
            }
        }

        // Only save if we actually updated something and not in dry run mode
        if (hasAnyUpdates && !settings.DryRun)
        {
              // The whole rebuilt list is written back even when only one item changed.
              SaveUpdatedProperty(contentItem, targetPropertyName, updatedXhtmlList, usages);
        }
        else if (totalMigratedImagesCount == 0)
        {
            // When a dry run counted images, nothing is logged here.
            logger.LogInformation(
                $"{migrationResult.JobId} - XHtml: No ImageVault images found in list property {propertyDefinition.Name} on {contentItem.ContentLink}, skipping save");
        }

        return usages;
    }

    private IEnumerable<ImageVaultAssetUsage> ProcessSingleXhtmlProperty(IContent contentItem,
        PropertyDefinition propertyDefinition, ContentTypeWithImageVaultProperties contentTypeWithXhtmlProperties, Dictionary<int, string> mappings, MigrationSettings settings, IList<Vault> vaults)
    {
        XhtmlString xhtml = (contentItem as ContentData).GetPropertyValue<XhtmlString>(propertyDefinition.Name);
        if (xhtml is null)
        {
            logger.LogInformation($"{migrationResult.JobId} - XHtml: Property {propertyDefinition.Name} on {contentItem.ContentLink} is null, skipping");
            return []; // No need to process if the property is null
        }

        if (xhtml.IsEmpty)
        {
            logger.LogInformation($"{migrationResult.JobId} - XHtml: Property {propertyDefinition.Name} on {contentItem.ContentLink} is empty, skipping");
            return []; // No need to process if the property is empty
        }

        // A non-language-specific value is shared by all language versions, so it is only
        // processed from the master branch rather than once per language.
        if (!propertyDefinition.LanguageSpecific && !contentItem.IsMasterLanguageBranch())
        {
            return []; // We don't need to modify non-language specific properties in other senarios than the master language branch
        }

        // Same rule as for lists: null from the matcher skips the property.
        string targetPropertyName = _matcher.GetUpdatedPropertyName(contentTypeWithXhtmlProperties.ContentType, propertyDefinition);

        if (targetPropertyName == null)
        {
            logger.LogInformation($"{migrationResult.JobId} - Property {propertyDefinition.Name} on {contentItem.ContentLink} skipped (attribute mode w/o attribute)");

            return [];
        }

        // Process the XhtmlString using shared logic
        XhtmlProcessResult result = ProcessXhtmlContent(xhtml, contentItem, propertyDefinition, targetPropertyName,
            mappings, settings, vaults, "property");

        // With nothing migrated no usages are returned, although any usages already added to
        // migration result items remain there.
        if (result.MigratedImagesCount == 0)
        {
            // When the target is a different property, the original value is copied across
            // unchanged so the target still gets the content; in a dry run, or when the target is
            // the source itself, nothing is written.
            if (!settings.DryRun && targetPropertyName != propertyDefinition.Name)
            {
                logger.LogInformation($"{migrationResult.JobId} - XHtml: No ImageVault images in property {propertyDefinition.Name} on {contentItem.ContentLink}, copying value as-is to {targetPropertyName}");
                contentItem.SetPropertyValue(targetPropertyName, xhtml);
            }
            else
            {
                logger.LogInformation(
                    $"{migrationResult.JobId} - XHtml: No ImageVault images updated in property {propertyDefinition.Name} on {contentItem.ContentLink}, skipping save");
            }

            return [];
        }

        // Only save the property if we have changes and we're not doing a "dry run"
        if (!settings.DryRun && result.HasChanges)
        {
            // Saving also requires that some usage ended in a writable status; see
            // SaveUpdatedProperty.
            SaveUpdatedProperty(contentItem, targetPropertyName, result.UpdatedXhtml, result.Usages);
        }

        return result.Usages;
    }

    /// <summary>
    /// Shared method to process XHTML content that may contain ImageVault images
    /// </summary>
    private XhtmlProcessResult ProcessXhtmlContent(
        XhtmlString xhtml,
        IContent contentItem,
        PropertyDefinition originalPropertyDefinition,
        string updatedPropertyName,
        Dictionary<int, string> mappings,
        MigrationSettings settings,
        IList<Vault> vaults,
        string contextDescription)
    {
        // The XHTML is parsed as plain HTML so img nodes can be edited and serialized back.
        string rawXhtml = xhtml.ToString();
        HtmlDocument doc = new();
        doc.LoadHtml(rawXhtml);

        // HtmlAgilityPack returns null rather than an empty collection when nothing matches, hence
        // the null check.
        HtmlNodeCollection imgNodes = doc.DocumentNode.SelectNodes("//img[@src]");
        if (imgNodes is null)
        {
            logger.LogInformation(
                $"{migrationResult.JobId} - XHtml: No <img> tags with src found in {contextDescription} {originalPropertyDefinition.Name} on {contentItem.ContentLink}, keeping original");
            return new XhtmlProcessResult
            {
                UpdatedXhtml = xhtml,
                HasChanges = false,
                MigratedImagesCount = 0,
                Usages = []
            };
        }

        int migratedImagesCount = 0;
        bool hasChanges = false;
        List<ImageVaultAssetUsage> usages = [];

        foreach (HtmlNode imgNode in imgNodes)
        {
            // The XPath only selects img nodes that have a src, so the attribute is present.
            string src = imgNode.Attributes["src"].Value;
            // A case-sensitive substring test; any other image is left alone.
            if (!src.Contains("/imagevault/publishedmedia/"))
            {
                logger.LogInformation(
                    $"{migrationResult.JobId} - XHtml: Skipping image (not ImageVault) src={src} in {contextDescription} {originalPropertyDefinition.Name} on {contentItem.ContentLink}");
                continue;
            }

            if (!imgNode.Attributes.Contains(DataMediaIDAttribute))
            {
                logger.LogInformation(
                    $"{migrationResult.JobId} - XHtml: <img> tag missing {DataMediaIDAttribute} attribute for ImageVault image in {contextDescription} {originalPropertyDefinition.Name} on {contentItem.ContentLink}, skipping");
                continue;
            }

            string mediaIdValue = imgNode.Attributes[DataMediaIDAttribute].Value;
            // A non-numeric id such as an empty string cannot be mapped and is skipped.
            if (!int.TryParse(mediaIdValue, out int mediaId))
            {
                logger.LogInformation(
                    $"{migrationResult.JobId} - XHtml: Could not parse mediaId '{mediaIdValue}' in {contextDescription} {originalPropertyDefinition.Name} on {contentItem.ContentLink}, skipping");
                continue;
            }

            // With MigrateFromCMSNode set, an unmapped id is migrated on demand; the second lookup
            // below then checks whether mappings now contains it.
            if (!mappings.TryGetValue(mediaId, out string mappedTargetItemId))
            {
                if (settings.MigrateFromCMSNode != null)
                {
                    logger.LogInformation(
                        $"{migrationResult.JobId} - On-demand migrating media id={mediaId} for content {contentItem.ContentLink} property {originalPropertyDefinition.Name} {contextDescription}");

                    _mediaItemMigrator.MigrateItem(settings.TargetType, mediaId,
                        settings.FolderId, mappings, settings.MatchAssetsByName, settings.DryRun, true, vaults);
                }
                else
                {
                    logger.LogInformation(
                        $"{migrationResult.JobId} - XHtml: No mapping found for mediaId={mediaId} in {contextDescription} {originalPropertyDefinition.Name} on {contentItem.ContentLink}, skipping");

                    continue;
                }
            }

            // Covers both a failed on-demand migration and one that produced no mapping.
            if (!mappings.TryGetValue(mediaId, out mappedTargetItemId))
            {
                logger.LogWarning(
                    $"{migrationResult.JobId} - Mapping still missing after migration attempt for media id={mediaId} in {contextDescription} on {contentItem.ContentLink}");

                continue;
            }

            // Links the image back to its migration result item by its ImageVault id, as the other
            // updaters do; the mapped target id is no key, as a dry run maps every item to one id.
            ImageVaultMigrationResult migratedItem = migrationResult.MigratedItems.FirstOrDefault(x => x.OriginalFileId == mediaId);
            if (migratedItem is null)
            {
                logger.LogInformation(
                    $"{migrationResult.JobId} - XHtml: Migration result not found for mapped target {mappedTargetItemId} (mediaId={mediaId}) in {contextDescription} {originalPropertyDefinition.Name} on {contentItem.ContentLink}, skipping");

                continue;
            }

            // A version-free reference makes the usage point at the content item rather than one
            // of its versions.
            ContentReference sourceRef = contentItem.ContentLink.ToReferenceWithoutVersion();

            // The usage is created and attached before the skip, dry-run and update branches, so
            // every image that reached a mapped item is recorded; each branch then sets its
            // status.
            ImageVaultAssetUsage usage = new ImageVaultAssetUsage()
            {
                ContentLink = sourceRef.ToString(),
                ContentName = contentItem.Name,
                ContentUrl = PageEditing.GetEditUrl(sourceRef),
                Effects = [],
                Language = contentItem.LanguageBranch(),
                PropertyName = originalPropertyDefinition.Name,
                PropertyType = PropertyUsageType.XHtml
            };

            migratedItem.AddUsage(usage);
            usages.Add(usage);

            // If the target property already holds non-empty XHTML with no published-media paths,
            // it is treated as already migrated. When the target is the source property itself,
            // its value still contains the path being processed, so this never skips.
            if (settings.SkipAlreadyMappedProperties)
            {
                PropertyData updatedPropertyValue = (contentItem as ContentData).Property.Get(updatedPropertyName);
                if (updatedPropertyValue is not null)
                {
                    if (!updatedPropertyValue.IsNull &&
                        updatedPropertyValue.Value is XhtmlString xhtmlValue &&
                        !xhtmlValue.IsEmpty &&
                        !xhtmlValue.ToString().Contains("/imagevault/publishedmedia/"))
                    {
                        usage.PropertyMigrationStatus = PropertyMigrationStatus.Skipped;

                        logger.LogInformation(
                            $"{migrationResult.JobId} - XHtml: Property {updatedPropertyName} on {contentItem.ContentLink} already has value and no ImageVault references, skipping image mediaId={mediaId} (SkipAlreadyMappedProperties=true)");

                        continue;
                    }
                }
            }

            // A dry run counts the image but leaves the node and hasChanges untouched.
            if (settings.DryRun)
            {
                usage.PropertyMigrationStatus = PropertyMigrationStatus.DryRun;

                logger.LogInformation(
                    $"{migrationResult.JobId} - XHtml: DryRun - would update <img> mediaId={mediaId} in {contextDescription} {originalPropertyDefinition.Name} on {contentItem.ContentLink}");

                migratedImagesCount++;
                continue;
            }

            try
            {
                // Resolves the mapped id to a content reference of the configured target type.
                ContentReference newContentLink = cmsPropertyUpdater.GetUpdatedReference(settings.TargetType, mappedTargetItemId);

                // Use the IUrlResolver to get the correct URL for the migrated item (only property that needs updating specifically for XHTML which is not automatically done afterwards)

                String url = _urlResolver.GetUrl(newContentLink, LanguageSelector.MasterLanguage().LanguageBranch, new()
                {
                    ContextMode = ContextMode.Edit
                });

                // The src gets the edit-mode URL of the new media and the media id attribute is
                // dropped, so a later pass no longer sees an ImageVault image.
                imgNode.SetAttributeValue("src", url);
                imgNode.Attributes.Remove(DataMediaIDAttribute);

                migratedImagesCount++;
                hasChanges = true;
                usage.PropertyMigrationStatus = PropertyMigrationStatus.Success;

                logger.LogInformation(
                    $"{migrationResult.JobId} - XHtml: Updated <img> mediaId={mediaId} -> {url} in {contextDescription} {originalPropertyDefinition.Name} on {contentItem.ContentLink}");
            }
            catch (Exception e)
            {
                // A failure is recorded on that image's usage only; the loop continues, so the
                // other images can still be rewritten.
                usage.ErrorMessage = e.ToString();
                usage.PropertyMigrationStatus = PropertyMigrationStatus.Exception;

                logger.LogError(e,
                    $"{migrationResult.JobId} - Error updating property {originalPropertyDefinition.Name} and trying to migrate item with id {mappedTargetItemId}");
            }
        }

        XhtmlString finalXhtml;
        // A dry run always returns the original even if hasChanges were somehow set, so callers
        // never see altered markup.
        if (!hasChanges || settings.DryRun)
        {
            finalXhtml = xhtml; // return the original if no changes or dry run
        }
        else
        {
            // The whole parsed document is serialized again, including every rewritten img, and is
            // marked as modified.
            finalXhtml = new XhtmlString(doc.DocumentNode.InnerHtml);
            finalXhtml.IsModified = true;

        }

        return new XhtmlProcessResult
        {
            UpdatedXhtml = finalXhtml,
            HasChanges = hasChanges,
            MigratedImagesCount = migratedImagesCount,
            Usages = usages
        };
    }

    /// <summary>
    /// Shared method to set the updated property value when at least one usage was not skipped or failed
    /// </summary>
    private void SaveUpdatedProperty<T>(IContent contentItem, string propertyDefinitionName, T updatedValue, List<ImageVaultAssetUsage> usages)
    {
        // Writes only if at least one usage is Success, DryRun or Unknown. For example, with one
        // Success and one Exception the value is saved with the successful rewrite, but if every
        // usage is Skipped or Exception nothing is written.
        if (usages.Where(x => x.PropertyMigrationStatus is PropertyMigrationStatus.Success or PropertyMigrationStatus.DryRun or PropertyMigrationStatus.Unknown).Any())
        {
            contentItem.SetPropertyValue(propertyDefinitionName, updatedValue);
        }
    }
}
