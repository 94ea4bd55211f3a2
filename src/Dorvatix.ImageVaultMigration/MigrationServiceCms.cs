/*
 * Moves one ImageVault media item into a CMS folder, and supplies the folder tree and licence
 * calls the migration uses. MigrateItem first checks for an existing child with the same name and
 * reports it as already migrated. Otherwise it downloads the bytes through GetFileBytes, stores
 * them with SaveAsset and updates the licensing quota, writing ids, links and the outcome into the
 * passed result. GetTreeNodes builds a two-level tree of targets, filtered by
 * ExcludeIrrelevantItems and typed by GetTreeNodeType. The shared MigrationResult supplies the
 * JobId that starts every log message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dorvatix.Common;
using Dorvatix.ImageVaultMigration.Controllers;
using Dorvatix.ImageVaultMigration.Service;
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Blobs;
using EPiServer.Security;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.Extensions.Logging;
using ImageVault.Common.Data;
using Microsoft.Extensions.Options;
using ContentReference = EPiServer.Core.ContentReference;

namespace Dorvatix.ImageVaultMigration
{
    public class MigrationServiceCms
    {
        private readonly IImageVaultSdkWrapper _imageVaultSdkWrapper;
        private readonly IContentRepository _contentRepository;
        private readonly IUrlSegmentCreator _urlSegmentCreator;
        private readonly ContentMediaResolver _contentMediaResolver;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IBlobFactory _blobFactory;
        private readonly ISiteDefinitionResolver _siteDefinitionResolver;
        private readonly IUrlResolver _urlResolver;
        /// <summary>
        /// Names of metadata fields; each constant's value is its own identifier, and
        /// GetRequiredMetadataFields returns all eleven in declaration order.
        /// </summary>
        public const string IvAgreement = "IvAgreement";
        public const string IvCategories = "IvCategories";
        public const string IvEffectUsed = "IvEffectUsed";
        public const string IvMediaId = "IvMediaId";
        public const string IvMediaShare = "IvMediaShare";
        public const string IvPublishingSources = "IvPublishingSources";
        public const string IvVaultId = "IvVaultId";
        public const string IvVaultName = "IvVaultName";
        public const string IvDateAdded = "IvDateAdded";
        public const string IvAddedBy = "IvAddedBy";
        public const string IvState = "IvState";

        private readonly Microsoft.Extensions.Logging.ILogger<MigrationServiceCms> _logger;
        /// <summary>
        /// Registered as a singleton, so every transient instance of this service reads the same
        /// JobId for its log messages.
        /// </summary>
        private readonly MigrationResult _migrationResult;
        private readonly MigrationPrincipalContextFactory _migrationPrincipalContextFactory;
        private readonly IOptions<MigrationOptions> _migrationOptions;

        public MigrationServiceCms(IOptions<MigrationOptions> migrationOptions,
            IContentRepository contentRepository,
            IUrlResolver urlResolver,
            ContentMediaResolver contentMediaResolver,
            IContentTypeRepository contentTypeRepository,
            IBlobFactory blobFactory,
            IUrlSegmentCreator urlSegmentCreator,
            ISiteDefinitionResolver siteDefinitionResolver,
            IImageVaultSdkWrapper imageVaultSdkWrapper,
            MigrationResult migrationResult,
            MigrationPrincipalContextFactory migrationPrincipalContextFactory,
            Microsoft.Extensions.Logging.ILogger<MigrationServiceCms> logger)
        {
            _migrationOptions = migrationOptions;
            _contentRepository = contentRepository;
            _urlResolver = urlResolver;
            _contentMediaResolver = contentMediaResolver;
            _contentTypeRepository = contentTypeRepository;
            _blobFactory = blobFactory;
            _urlSegmentCreator = urlSegmentCreator;
            _siteDefinitionResolver = siteDefinitionResolver;
            _imageVaultSdkWrapper = imageVaultSdkWrapper;
            _migrationResult = migrationResult;
            _migrationPrincipalContextFactory = migrationPrincipalContextFactory;
            _logger = logger;
        }

        /// <summary>
        /// Every saved asset is published; when the SkipValidation option is set, the SkipValidation
        /// flag is added to Publish.
        /// </summary>
        public SaveAction DefaultSaveAction => this._migrationOptions.Value.SkipValidation ? SaveAction.Publish | SaveAction.SkipValidation : SaveAction.Publish;

        /// <summary>
        /// Returns the number of bytes written to the CMS, or 0 when nothing was stored. That
        /// happens either because an existing asset matched by name or because the download failed,
        /// in which case GetFileBytes has already written the error into result. result.FileName
        /// must be set before the call, since it drives both the name match and the new asset's
        /// name.
        /// </summary>
        public virtual long MigrateItem(TargetType targetType, ImageVaultMigrationResult result, Media mediaFile, string folderId, bool matchAssetsByName)
        {
            // folderId must be a string ContentReference can parse, such as the Id values
            // GetTreeNodes produces.
            var parentReference = new ContentReference(folderId);
            if (matchAssetsByName)
            {
                // Names are compared case-insensitively and the first match wins, so with FileName
                // "Logo.PNG" an existing child named "logo.png" counts as already migrated and no
                // download happens.
                var existing = this._contentRepository.GetChildren<IContent>(parentReference)
                    .FirstOrDefault(x => x.Name.Equals(result.FileName, StringComparison.OrdinalIgnoreCase));

                if (existing != null)
                {
                    result.AssetMigrationResultType = ImageVaultMigrationResultType.AlreadyMigrated;
                    result.NewFileId = existing.ContentLink.ToString();
                    result.NewFileLink = this._urlResolver.GetUrl(existing.ContentLink);
                    return 0;
                }
            }

            var bytes = GetFileBytes(mediaFile, result);
            // Null means the download threw; result already holds the Exception status and its
            // message.
            if (bytes == null)
                return 0;

            var savedFile = this.SaveAsset(parentReference, result.FileName, bytes, result.Metadata);
            result.NewFileId = savedFile.ContentLink.ToString();
            result.NewFileLink = this._urlResolver.GetUrl(savedFile.ContentLink);
            result.AssetMigrationResultType = ImageVaultMigrationResultType.Migrated;
            // Runs once per stored asset, after the save has succeeded.
            UpdateQuota();

            return bytes.Length;
        }

        /// <summary>
        /// Returns a lazy sequence: the lookups for each child's children run only when the caller
        /// enumerates it, and again on every enumeration.
        /// </summary>
        public virtual IEnumerable<TreeNode> GetTreeNodes(TargetType targetType, string folderId, bool noFiltering)
        {
            // With no folderId the tree starts at the root page when unfiltered, or at the global
            // block folder when only folders are wanted.
            var containerReference = string.IsNullOrEmpty(folderId)
                ? noFiltering ? ContentReference.RootPage : ContentReference.GlobalBlockFolder
                : new ContentReference(folderId);

            // noFiltering lists every child content item, so pages and blocks appear; otherwise
            // only ContentFolder children are returned.
            var subFolders = noFiltering
                ? this._contentRepository.GetChildren<IContent>(containerReference)
                : this._contentRepository.GetChildren<ContentFolder>(containerReference);

            // Direct children are sorted by name before their own children are loaded.
            var result = ExcludeIrrelevantItems(subFolders)
                .OrderBy(x => x.Name)
                .ToList()
                .Select(directSubFolder =>
                {
                    var subSubFolders = noFiltering
                        ? this._contentRepository.GetChildren<IContent>(directSubFolder.ContentLink)
                        : this._contentRepository.GetChildren<ContentFolder>(directSubFolder.ContentLink);


                    var filteredSubSubFolders = ExcludeIrrelevantItems(subSubFolders).ToList();

                    var subSubFolderTreeNodes = filteredSubSubFolders.Select(subFolder => new TreeNode
                    {
                        Label = subFolder.Name,
                        Id = subFolder.ContentLink.ToString(),
                        TreeNodeType = GetTreeNodeType(subFolder),
                        Children = new List<TreeNode>
                        {
                            new TreeNode
                            {
                                // Each grandchild gets one placeholder child with a new Guid id
                                // and an empty label, so it carries a non-empty Children list
                                // while its real children stay unloaded; they come from calling
                                // this method again with the grandchild's Id.
                                Id = Guid.NewGuid().ToString(), Label = string.Empty
                            }
                        }
                    }).OrderBy(x => x.Label).ToList();

                    return new TreeNode
                    {
                        Label = directSubFolder.Name,
                        Id = directSubFolder.ContentLink.ToString(),
                        TreeNodeType = GetTreeNodeType(directSubFolder),
                        Children = subSubFolderTreeNodes
                    };
                });

            return result;
        }

        /// <summary>
        /// Any exception from the download is logged with the job id and recorded on result as an
        /// Exception outcome, and null is returned instead of rethrowing.
        /// </summary>
        public byte[] GetFileBytes(Media mediaFile, ImageVaultMigrationResult result)
        {
            try
            {
                return this._imageVaultSdkWrapper.DownloadMedia(mediaFile);
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, $"{this._migrationResult.JobId} - Failed to download media item id={mediaFile.Id}");
                result.AssetMigrationResultType = ImageVaultMigrationResultType.Exception;
                result.ErrorMessage = $"Could not download media from ImageVault. '{mediaFile.Url}' {ex}";
                return null;
            }
        }

        /// <summary>
        /// The current site's start page is checked first, then the start page of whichever site
        /// the resolver finds for this content, without fallback. Anything else is a Page when it
        /// is PageData and a Folder otherwise, blocks included.
        /// </summary>
        private TreeNodeType GetTreeNodeType(IContent content)
        {
            var globalStartPage = SiteDefinition.Current.StartPage;
            if (content.ContentLink == globalStartPage)
                return TreeNodeType.StartPage;

            var definition = this._siteDefinitionResolver.GetByContent(content.ContentLink, false);
            if (definition != null && content.ContentLink == definition.StartPage)
                return TreeNodeType.StartPage;

            return content is PageData ? TreeNodeType.Page : TreeNodeType.Folder;
        }

        /// <summary>
        /// Lazy filter that drops media files, the waste basket and content asset folders at any
        /// level. It drops a folder with route segment "SysContentAssets" only when that folder
        /// sits directly under the root page.
        /// </summary>
        private IEnumerable<IContent> ExcludeIrrelevantItems(IEnumerable<IContent> contentItems)
        {
            foreach (var item in contentItems)
            {
                if (item is IContentMedia ||
                    item.ContentLink == ContentReference.WasteBasket ||
                    item is ContentAssetFolder)
                    continue;

                if (item.ParentLink == ContentReference.RootPage)
                {
                    if (item is ContentFolder folder && folder.RouteSegment == "SysContentAssets")
                        continue;
                }

                yield return item;
            }
        }

        /// <summary>
        /// Both return a new empty list for every target type; being virtual, a derived class can
        /// supply real fields.
        /// </summary>
        public virtual IEnumerable<string> GetMetadataFields(TargetType targetType) => new List<string>();

        public virtual List<string> EnsureMetadataFields(TargetType targetType) => new List<string>();

        /// <summary>
        /// Does nothing unless UpdateLicensingQuota is set; otherwise it waits synchronously on the
        /// async quota call, so the calling thread is held until that call completes.
        /// </summary>
        public void UpdateQuota()
        {
            if (this._migrationOptions.Value.UpdateLicensingQuota)
                Dorvatix.Common.Validator.UpdateQuotaAsync(this._migrationOptions.Value.LicenseKey, this._migrationOptions.Value.UseTls12).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns null when the validator returns no licence response.
        /// </summary>
        public async Task<Dorvatix.Licensing.License> PreviewLicense()
        {
            return (await Dorvatix.Common.Validator.GetLicenseAsync(this._migrationOptions.Value.LicenseKey, this._migrationOptions.Value.UseTls12))?.License;
        }

        /// <summary>
        /// Copies message, result and title into a new object; no other members of the validator's
        /// result are passed on.
        /// </summary>
        public async Task<LicenseValidationResult> ValidateLicenseAsync()
        {
            LicenseValidationResult result =
                await Validator.ValidateAsync(this._migrationOptions.Value.LicenseKey, this._migrationOptions.Value.UpdateLicensingQuota,
                    this._migrationOptions.Value.UseTls12);
            return new LicenseValidationResult { Message = result.Message, Result = result.Result, Title = result.Title };
        }

        /// <summary>
        /// Creates, fills and publishes one media item under parentContentLink and returns it. The
        /// media type is the first one registered for the name's extension, so "photo.jpg" resolves
        /// by ".jpg". A null ContentType throws MissingConfigurationException before anything is
        /// created.
        /// </summary>
        public MediaData SaveAsset(ContentReference parentContentLink, string name, byte[] bytes, IEnumerable<KeyValuePair<string, object>> metadata = null)
        {
            var fileInfo = new FileInfo(name);
            var globalAssetsType = this._contentMediaResolver.ListAllMatching(fileInfo.Extension).FirstOrDefault();
            ContentType contentType = this._contentTypeRepository.Load(globalAssetsType);

            if (contentType == null)
                throw new MissingConfigurationException("Could not find any ContentType associated to " + fileInfo.Extension);

            // Creation, property setting and saving all run inside the migration principal scope,
            // which is disposed when the method returns.
            using (this._migrationPrincipalContextFactory.Create())
            {
                var mediaData = _contentRepository.GetDefault<MediaData>(parentContentLink, contentType.ID);
                mediaData.Name = name;

                if (metadata != null)
                {
                    // Only keys that exist as properties on the chosen type are set; other keys
                    // are logged as warnings and dropped, so missing metadata never stops the
                    // save.
                    foreach (var kvp in metadata)
                    {
                        if (mediaData.Property.Contains(kvp.Key))
                        {
                            mediaData.SetPropertyValue(kvp.Key, kvp.Value);
                        }
                        else
                        {
                            this._logger.LogWarning($"{this._migrationResult.JobId} - Missing property {kvp.Key} in {contentType.Name} content type. Processing a child of '{parentContentLink}' with a name {name}");
                        }
                    }
                }

                // The blob is created in the item's own binary container with the file's
                // extension, then filled from the byte array.
                var blob = _blobFactory.CreateBlob(mediaData.BinaryDataContainer, fileInfo.Extension);
                using (var stream = new MemoryStream(bytes))
                {
                    blob.Write(stream);
                    mediaData.BinaryData = blob;

                    // Runs after Name is assigned, so the segment is created from the final name.
                    mediaData.RouteSegment = _urlSegmentCreator.Create(mediaData);
                    // Passing AccessLevel.NoAccess as the required level means the save does not
                    // check the current principal's rights.
                    _contentRepository.Save(mediaData, DefaultSaveAction, AccessLevel.NoAccess);

                    return mediaData;
                }
            }
        }

        public virtual void PopulateTargetFolderItems(string folderId) { }

        /// <summary>
        /// Builds a new array on each call, so a caller may change it without affecting others.
        /// </summary>
        public static string[] GetRequiredMetadataFields() => new string[]
        {
            IvAgreement,
            IvCategories,
            IvEffectUsed,
            IvMediaId,
            IvMediaShare,
            IvPublishingSources,
            IvVaultId,
            IvVaultName,
            IvDateAdded,
            IvAddedBy,
            IvState
        };
    }
}
