/*
 * Works out which CMS media file an image reference should point to after migration.
 * GetUpdatedMediaReference loads the already migrated file and returns it when there are no
 * effects. With effects it keeps one subfolder per original file under the given folder, reuses a
 * file whose effects-hashed name already exists there, or otherwise downloads the edited version
 * from ImageVault and saves it as a new asset. Failures come back as an UpdatePropertyResult with
 * no ContentReference rather than as thrown exceptions.
 */
using Dorvatix.ImageVaultMigration.Controllers;
using Dorvatix.ImageVaultMigration.Service;
using EPiServer;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.Web;
using ImageVault.Common.Data.Effects;
using ImageVault.EPiServer;
using System;
using System.Collections.Generic;
using System.Linq;
using Vault = ImageVault.Common.Data.Vault;

namespace Dorvatix.ImageVaultMigration.PropertyUpdate;
public class CmsPropertyUpdater
{
    private readonly IContentRepository _contentRepository;
    private readonly MigrationServiceCms _migrationServiceCms;
    private readonly IImageVaultSdkWrapper _imageVaultSdkWrapper;
    private readonly MigrationResult _migrationResult;

    public CmsPropertyUpdater(
        IContentRepository contentRepository,
        MigrationServiceCms migrationServiceCms,
        IImageVaultSdkWrapper imageVaultSdkWrapper,
        MigrationResult migrationResult)
    {
        _contentRepository = contentRepository;
        _migrationServiceCms = migrationServiceCms;
        _imageVaultSdkWrapper = imageVaultSdkWrapper;
        _migrationResult = migrationResult;
    }

    /// <summary>
    /// Ignores targetType and parses the mapped id as a content reference, so an id that cannot be
    /// parsed throws.
    /// </summary>
    public virtual ContentReference GetUpdatedReference(TargetType targetType, string mappedTargetItemId)
    {
        return ContentReference.Parse(mappedTargetItemId);
    }

    public virtual UpdatePropertyResult GetUpdatedMediaReference(TargetType targetType, MediaReference originalValue, ImageVaultMigrationResult existingItem, string folderId, IList<Effect> effects, IList<Vault> vaults)
    {
        // When NewFileId does not parse or load, only Message is set and the status is left at its
        // default value.
        if (!ContentReference.TryParse(existingItem.NewFileId, out ContentReference originalReference))
        {
            return new UpdatePropertyResult { Message = "Failed to find reference with " + existingItem.NewFileId };
        }

        if (!_contentRepository.TryGet(originalReference, out IContent originalContent))
        {
            return new UpdatePropertyResult { Message = $"Failed to load IContent with {originalReference} reference" };
        }

        // Returned unchanged when there are no effects, so unedited references point straight at
        // the migrated file.
        ContentReference referenceWithoutEffects = originalContent.ContentLink;

        if (!effects.Any())
        {
            // No effects to process
            return new UpdatePropertyResult { ContentReference = referenceWithoutEffects };
        }

        // Edited versions go in a subfolder named after the original file, so photo.jpg gets a
        // folder named photo.jpg; the name match is exact and case-sensitive, and the subfolder is
        // created once and then reused.
        ContentReference folderReference = new(folderId);
        ContentFolder folder = _contentRepository.Get<ContentFolder>(folderReference);
        ContentFolder subFolder = _contentRepository.GetChildren<ContentFolder>(folder.ContentLink).FirstOrDefault(x => x.Name.Equals(originalContent.Name));
        if (subFolder is null)
        {
            subFolder = _contentRepository.GetDefault<ContentFolder>(folder.ContentLink);
            subFolder.Name = originalContent.Name;
            // AccessLevel.NoAccess saves without checking the current user's access rights.
            _contentRepository.Save(subFolder, AccessLevel.NoAccess);
        }

        // The name combines the original name with a hash of the effects, so the same image with
        // the same effects resolves to the same file name and is stored once.
        string fileNameWithEffects = ImageVaultEffectHasher.GetFileNameWithEffectsHash(effects, originalContent.Name);
        MediaData existingMediaFile = _contentRepository.GetChildren<MediaData>(subFolder.ContentLink).FirstOrDefault(x => x.Name.Equals(fileNameWithEffects));
        // A file with that name is reused as it is and reported as Skipped; callers still receive
        // its reference.
        if (existingMediaFile is not null)
        {
            string msg = $"{_migrationResult.JobId} - We already have a file with the same name {existingMediaFile.Name} in folder {subFolder.Name} ({subFolder.ContentLink})";
            return new UpdatePropertyResult
            {
                ContentReference = existingMediaFile.ContentLink,
                Message = msg,
                PropertyMigrationStatus = PropertyMigrationStatus.Skipped
            };
        }

        ImageVaultMedia imageVaultMedia;
        try
        {
            // Fetched with the effects only for its metadata, which is copied onto the new asset.
            imageVaultMedia = _imageVaultSdkWrapper.GetMediaItem(originalValue.Id, vaults, effects);
        }
        catch (Exception ex)
        {
            return new()
            {
                Message = $"{_migrationResult.JobId} - Failed to retrieve media item {originalValue.Id} from ImageVault during property update. " + ex,
                PropertyMigrationStatus = PropertyMigrationStatus.Exception
            };
        }

        Uri siteUrl = SiteDefinition.Current.SiteUrl;
        try
        {
            // Downloads the bytes of the version described by originalValue, including its
            // effects, resolved against the current site's URL.
            byte[] bytes = _imageVaultSdkWrapper.GetVersion(originalValue, siteUrl);
            MediaData mediaData = _migrationServiceCms.SaveAsset(subFolder.ContentLink, fileNameWithEffects, bytes, imageVaultMedia.Metadata);
            // Saved with the service's default save action and without access checks; the new
            // file's link becomes the property's new reference.
            _contentRepository.Save(mediaData, _migrationServiceCms.DefaultSaveAction, AccessLevel.NoAccess);

            return new UpdatePropertyResult
            {
                ContentReference = mediaData.ContentLink,
                PropertyMigrationStatus = PropertyMigrationStatus.Success
            };
        }
        catch (Exception ex)
        {
            return new()
            {
                Message = $"{_migrationResult.JobId} - Failed to retrieve version {originalValue.Id} from siteUrl {siteUrl} from ImageVault during property update. " + ex,
                PropertyMigrationStatus = PropertyMigrationStatus.Exception
            };
        }
    }
}
