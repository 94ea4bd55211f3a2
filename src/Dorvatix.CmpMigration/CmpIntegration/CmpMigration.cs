/*
 * Migrates CMS media into the CMP asset library one item at a time. MoveFolderToCmp walks a
 * folder's children, recursing into subfolders only when asked, while MoveAllAssetsToCmp walks
 * every item of the image, media and video content types; both hand each item to MoveAssetToCmp.
 * That method skips unused media unless told otherwise, can mirror the folder path and reuse a
 * same-named CMP asset, and otherwise uploads the binary and creates an asset. It then resolves
 * the CMP asset to a CMS content reference and republishes every referencing item pointed at it.
 * Each outcome, failures included, becomes an AssetMigrationResult that is also raised through
 * ContentMigrated.
 */
using Dorvatix.Common;
using Dorvatix.Common.MigrationResult;
using EPiServer;
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Core;
using EPiServer.Core.Html.StringParsing;
using EPiServer.Data;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Options;
using Optimizely.Cmp.Client;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Dorvatix.CmpMigration.CmpIntegration;
#pragma warning disable episerver

/// <summary>
/// Services all arrive through the constructor, except the CMP client, which is fetched from the
/// service locator on each call.
/// </summary>
public class CmpMigration
{
	private readonly CmpUploader _cmpUploader;
	private readonly IContentModelUsage _contentModelUsage;
	private readonly IContentRepository _contentRepository;
	private readonly IContentTypeRepository _contentTypeRepository;
	private readonly IPropertyDefinitionRepository _propertyDefinitionRepository;
	private readonly IDAMAssetIdentityResolver _damAssetIdentityResolver;
	private readonly FolderManager _folderManager;
	private readonly FieldsRepository _fieldsRepository;
	/// <summary>
	/// Supplies the licence key passed to Validator in both InitialCheck and the per-asset quota
	/// call.
	/// </summary>
	private readonly IOptions<CmpMigrationOptions> _options;

	public CmpMigration(CmpUploader cmpUploader, IContentModelUsage contentModelUsage, IContentRepository contentRepository, IContentTypeRepository contentTypeRepository, IPropertyDefinitionRepository propertyDefinitionRepository, IDAMAssetIdentityResolver damAssetIdentityResolver, FolderManager folderManager, FieldsRepository fieldsRepository, IOptions<CmpMigrationOptions> options)
	{
		_cmpUploader = cmpUploader;
		_contentModelUsage = contentModelUsage;
		_contentRepository = contentRepository;
		_contentTypeRepository = contentTypeRepository;
		_propertyDefinitionRepository = propertyDefinitionRepository;
		_damAssetIdentityResolver = damAssetIdentityResolver;
		_folderManager = folderManager;
		_fieldsRepository = fieldsRepository;
		_options = options;
	}

	/// <summary>
	/// Product identifier sent with the licence key to Validator.ValidateNameAsync in InitialCheck.
	/// </summary>
	public const string ProductName = "cmp-dam-migration";

	/// <summary>
	/// Raised once for every result that CreateAssetMigrationResult builds, so subscribers see
	/// skipped and failed items as well as migrated ones.
	/// </summary>
	public event EventHandler<ContentMigrationEventArgs>? ContentMigrated;

	/// <summary>
	/// parentFolder is both the starting point and the CMS root handed down the recursion, so any
	/// mirrored folder path is computed relative to it.
	/// </summary>
	public async Task<IEnumerable<AssetMigrationResult>> MoveFolderToCmp(ContentFolder parentFolder, bool includeDescendants, bool moveNotUsedAssets, bool removeAssetAfterMove, string folderId, bool keepFoldersStructure, bool matchAssetsByName, Dictionary<string, string> fieldsToImport)
	{
		await InitialCheck();
		return await UpdateAllFolders(parentFolder, includeDescendants, moveNotUsedAssets, removeAssetAfterMove, folderId,
									 keepFoldersStructure, matchAssetsByName, parentFolder, fieldsToImport);
	}

	private async Task<IEnumerable<AssetMigrationResult>> UpdateAllFolders(ContentFolder contentFolder, bool includeDescendants, bool moveNotUsedAssets,
																		   bool removeAssetAfterMove, string folderId, bool keepFoldersStructure,
																		   bool matchAssetsByName, ContentFolder cmsRootFolder, Dictionary<string, string> fieldsToImport)
	{
		var result = new List<AssetMigrationResult>();

		// Only direct children are read here, and deeper levels come from the recursive call.
		// Children that are neither folders nor media are ignored and produce no result.
		var assets = _contentRepository.GetChildren<IContent>(contentFolder.ContentLink);
		foreach (var asset in assets)
		{
			switch (asset)
			{
				case ContentFolder folder:
					{
						// With includeDescendants false, subfolders are skipped entirely and
						// produce no result at all.
						if (includeDescendants)
						{
							// cmsRootFolder is passed unchanged, so every level builds its CMP
							// folder path from the same root.
							var folderResult = await UpdateAllFolders(folder, includeDescendants, moveNotUsedAssets, removeAssetAfterMove, folderId,
																	  keepFoldersStructure, matchAssetsByName, cmsRootFolder, fieldsToImport);

							result.AddRange(folderResult);
						}

						break;
					}
				case IContentMedia contentImage:
					var moveResult = await MoveAssetToCmp(contentImage, moveNotUsedAssets, removeAssetAfterMove, folderId,
													keepFoldersStructure, matchAssetsByName, cmsRootFolder, fieldsToImport);

					result.Add(moveResult);
					break;
			}
		}

		return result;
	}

	/// <summary>
	/// Unlike MoveFolderToCmp, results are not collected here and reach callers only through
	/// ContentMigrated; the method returns true once every item has been visited, and null is
	/// passed as the fields to import.
	/// </summary>
	public async Task<bool> MoveAllAssetsToCmp(IEnumerable<string> extensionsToMigrate, bool moveNotUsedAssets, bool removeAssetAfterMove,
											   string folderId, bool keepFoldersStructure, bool matchAssetsByName,
											   ContentFolder cmsRootFolder)
	{
		await InitialCheck();
		var mediaTypes = LoadAllMediaTypes(extensionsToMigrate.ToList());

		foreach (var mediatype in mediaTypes)
		{
			// Each item is migrated once, from its first usage entry, whatever versions and languages
			// it has; entries that cannot be loaded are skipped without a result.
			var content = _contentModelUsage.ListContentOfContentType(mediatype);
			foreach (var contentAsset in content.DistinctBy(x => x.ContentLink.ToReferenceWithoutVersion()))
			{
				if (_contentRepository.TryGet<IContent>(contentAsset.ContentLink, new System.Globalization.CultureInfo(contentAsset.LanguageBranch), out var contentToImport))
				{
					await MoveAssetToCmp(contentToImport, moveNotUsedAssets, removeAssetAfterMove, folderId, keepFoldersStructure,
										 matchAssetsByName, cmsRootFolder, null);
				}
			}
		}

		return true;
	}

	/// <summary>
	/// Returns content types whose base is Image, Media or Video. With an empty extension list all
	/// of them are returned. Otherwise a type is kept when any of its supported extensions matches
	/// a requested one regardless of case, e.g. a request for 'JPG' keeps a type that lists 'jpg'.
	/// Types with no SupportedMediaExtensions are dropped in that case.
	/// </summary>
	private IEnumerable<ContentType> LoadAllMediaTypes(IList<string> extensionsToMigrate)
	{
		var mediaTypes = new List<ContentTypeBase>(3)
			{
				ContentTypeBase.Image,
				ContentTypeBase.Media,
				ContentTypeBase.Video
			};

		var validMediaTypes = _contentTypeRepository.List().Where(x => mediaTypes.Contains(x.Base)).ToList();

		if (!(extensionsToMigrate ?? new List<string>()).Any())
		{
			return validMediaTypes;
		}

		var extensionsToMigrateLower = extensionsToMigrate.Select(x => x.ToLower()).ToList();
		validMediaTypes = validMediaTypes
							.Where(x => x.SupportedMediaExtensions is not null &&
										x.SupportedMediaExtensions.Any(ext => extensionsToMigrateLower.Contains(ext.ToLower())))
							.ToList();

		return validMediaTypes;
	}

	private ICmpClient GetCmpClient()
	{
		return ServiceLocator.Current.GetInstance<ICmpClient>();
	}

	/// <summary>
	/// Asks the CMP 'upload-url' endpoint for an upload URL and form fields, the same request
	/// CmpUploader makes.
	/// </summary>
	public async Task<CmpUploadUrlDto> GetUploadUrl()
	{
		return await GetCmpClient().SendAsync<CmpUploadUrlDto>("upload-url", HttpMethod.Get);
	}

	/// <summary>
	/// The order matters. The usage check runs first, so unused media return early before any quota
	/// call or upload. The folder is ensured before the name lookup because matching is limited to
	/// that folder. The CMS reference must exist before referencing content can be rewritten. An
	/// exception inside the try block yields an Exception result and keeps the CMS item, but items
	/// already published before the failure stay repointed.
	/// </summary>
	public async Task<AssetMigrationResult> MoveAssetToCmp(IContent contentToImport, bool moveNotUsedAssets, bool removeAssetAfterMove,
														   string folderId, bool keepFolderStructure, bool matchAssetsByName,
														   ContentFolder cmsRootFolder, Dictionary<string, string> fieldsToImport)
	{
		var startTime = DateTime.Now;

		// Non-media content gets an UnsupportedType result and nothing is uploaded.
		if (contentToImport is not IContentMedia contentImage)
		{
			return CreateAssetMigrationResult(AssetMigrationResultType.UnsupportedType, $"Content type for {contentToImport.ContentLink} is not supported", contentToImport, startTime);
		}

		var contentLink = contentToImport.ContentLink.ToReferenceWithoutVersion();
		var referencesToContent = _contentRepository.GetReferencesToContent(contentLink, true).ToList();

		// An item with no references is migrated only when moveNotUsedAssets is set.
		if (!referencesToContent.Any() && !moveNotUsedAssets)
		{
			return CreateAssetMigrationResult(AssetMigrationResultType.AssetNotUsed, "Do not move unused asset", contentImage, startTime);
		}

		// This call sits outside the try block, so an exception from it reaches the caller instead
		// of becoming an Exception result.
		await Validator.UpdateQuotaAsync(_options.Value.LicenseKey, false);

		var assetMigrationResultType = AssetMigrationResultType.Migrated;
		var numberOfUpdatedReferences = 0;
		var referenceInCmp = ContentReference.EmptyReference;

		try
		{
			// Without keepFolderStructure every asset lands directly in folderId.
			var parentFolderId = folderId;
			if (keepFolderStructure)
			{
				parentFolderId = await _folderManager.EnsureFoldersStructure(contentImage, folderId, cmsRootFolder);
			}

			CmpAssetPostResultDto? asset = null;
			// A match reuses the existing CMP asset: nothing is uploaded, no fields are imported,
			// and the result type becomes AlreadyMigrated.
			if (matchAssetsByName)
			{
				asset = await _cmpUploader.TryFindAssetByName(contentImage.Name, parentFolderId);
				if (asset is not null)
				{
					assetMigrationResultType = AssetMigrationResultType.AlreadyMigrated;
				}
			}

			if (asset is null)
			{
				// The binary stream stays open through the upload and is disposed when this block
				// ends.
				await using var stream = contentImage.BinaryData.OpenRead();
				// Upload returns the storage key from the upload form fields; CreateAsset then
				// registers that key as an asset titled with the CMS name in the target folder.
				var key = await _cmpUploader.Upload(stream, contentImage.Name);
				asset = await _cmpUploader.CreateAsset(key, contentImage.Name, parentFolderId);
				await _fieldsRepository.Import(contentImage, asset, fieldsToImport);
			}

			// This reference is what every referencing item will point to, and it is what the
			// result reports as NewReference.
			referenceInCmp = CreateContentInCms(asset);

			foreach (var referenceInformation in referencesToContent)
			{
				// OwnerID is the item that holds the reference. Loaded instances may be read-only,
				// so a writable clone is made before any property is changed.
				var contentToUpdate = _contentRepository.Get<IContent>(referenceInformation.OwnerID);
				if (contentToUpdate is IReadOnly readOnly)
				{
					contentToUpdate = (IContent)readOnly.CreateWritableClone();
				}

				var updated = UpdateProperty(contentToUpdate, contentImage, referenceInCmp);
				if (updated)
				{
					// Only items whose properties actually changed are published.
					// AccessLevel.NoAccess means the save runs without an access check for the
					// current user.
					_contentRepository.Save(contentToUpdate, SaveAction.Publish, AccessLevel.NoAccess);
					numberOfUpdatedReferences++;
				}
			}
		}
		catch (Exception e)
		{
			return CreateAssetMigrationResult(AssetMigrationResultType.Exception, e.Message, contentImage, startTime);
		}

		// Produces messages such as 'Asset logo.png migrated. Updated 2 references'.
		var migrateMessage = assetMigrationResultType == AssetMigrationResultType.AlreadyMigrated
								 ? "Asset " + contentImage.Name + " was already migrated."
								 : "Asset " + contentImage.Name + " migrated.";
		migrateMessage += $" Updated {numberOfUpdatedReferences} references";

		// Deletion runs only after the try block succeeded, so a failed migration never removes
		// the CMS item; true forces the delete.
		if (removeAssetAfterMove)
		{
			_contentRepository.Delete(contentToImport.ContentLink, true, AccessLevel.NoAccess);
			migrateMessage += " . CMS asset deleted.";
		}

		return CreateAssetMigrationResult(assetMigrationResultType, migrateMessage, contentImage, startTime, referenceInCmp);
	}

	/// <summary>
	/// Every exit from MoveAssetToCmp goes through here, so each processed item raises
	/// ContentMigrated exactly once. NewReference stays null when no CMP reference was created.
	/// </summary>
	private AssetMigrationResult CreateAssetMigrationResult(AssetMigrationResultType assetMigrationResultType, string message, IContent content, DateTime startTime, ContentReference? referenceInCmp = null)
	{
		var assetMigrationResult = new AssetMigrationResult()
		{
			ContentName = content?.Name ?? "[No Content]",
			AssetMigrationResultType = assetMigrationResultType,
			Message = message,
			MigrationTime = (int)(DateTime.Now - startTime).TotalSeconds,
			NewReference = referenceInCmp?.ToString()
		};

		OnContentMigrated(assetMigrationResult);
		return assetMigrationResult;
	}

	/// <summary>
	/// The CMP type string goes through ConvertToAssetType, which throws on unknown types, and the
	/// title and type are serialised as JSON metadata for the resolver. The asset's content URL
	/// must be absolute. A null from the resolver throws, which MoveAssetToCmp turns into an Exception
	/// result.
	/// </summary>
	private ContentReference CreateContentInCms(CmpAssetPostResultDto asset)
	{
		var assetType = _cmpUploader.ConvertToAssetType(asset.type);
		var assetMetadata = new DAMMetadata(asset.Title, assetType);
		var url = asset.Content.Value;

		if (Uri.TryCreate(url, UriKind.Absolute, out var absoluteUri) == false)
		{
			throw new ApplicationException("Cannot resolve URL");
		}

		var content = _damAssetIdentityResolver.Get(absoluteUri, JsonSerializer.Serialize(assetMetadata), true) ?? throw new ArgumentException($"{url} could not mapped to Optimizely's identity");
		return content.ContentLink;
	}

	/// <summary>
	/// Scans every non-null property of one item and swaps references to currentImage for
	/// referenceInCmp in four shapes: single content references, content area items, content
	/// reference lists and links in XHTML. Returns true when at least one swap happened, and the
	/// caller publishes only then.
	/// </summary>
	private bool UpdateProperty(IContent contentToUpdate, IContentMedia currentImage, ContentReference referenceInCmp)
	{
		var propertyDefinitions = _propertyDefinitionRepository.List(contentToUpdate.ContentTypeID).ToList();
		var updated = false;
		// Stored references carry no version, so the media's link is compared without its own.
		var currentImageLink = currentImage.ContentLink.ToReferenceWithoutVersion();

		foreach (var property in contentToUpdate.Property)
		{
			if (property.Value == null)
			{
				continue;
			}

			if (property.Type == PropertyDataType.ContentReference)
			{
				if ((ContentReference)property.Value == currentImageLink)
				{
					contentToUpdate.Property[property.Name].Value = referenceInCmp;
					updated = true;
				}
			}
			else if (propertyDefinitions.IsContentArea(property))
			{
				var contentArea = (ContentArea)property.Value;
				// Matching items are changed in place inside the existing ContentArea object.
				for (var index = 0; index < contentArea.Items.Count; index++)
				{
					var block = contentArea.Items[index];
					if (block.ContentLink == currentImageLink)
					{
						block.ContentLink = referenceInCmp;
						updated = true;
					}
				}
			}
			else if (propertyDefinitions.IsContentReferenceList(property))
			{
				// The list is rebuilt and always written back, even when nothing matched; only a
				// match sets updated. For example, [A, image, B] becomes [A, cmp, B].
				var references = (IEnumerable<ContentReference>)property.Value;
				var list = new List<ContentReference>();
				foreach (var reference in references)
				{
					if (reference == currentImageLink)
					{
						list.Add(referenceInCmp);
						updated = true;
					}
					else
					{
						list.Add(reference);
					}
				}

				contentToUpdate.Property[property.Name].Value = list;
			}
			else if (propertyDefinitions.IsHtmlProperty(property))
			{
				// Rich-text links carry the media GUID without dashes (format N). Any URL fragment
				// containing it is replaced by a permanent link built from the new content's GUID,
				// and all other fragments are copied in their original order.
				var guid = currentImage.ContentGuid.ToString("N");
				var xhtml = (XhtmlString)property.Value;
				var newXhtml = new XhtmlString();
				foreach (var fragment in xhtml.Fragments)
				{
					if (fragment is UrlFragment urlFragment)
					{
						if (urlFragment.Url.Contains(guid))
						{
							// The new content is loaded once for each matching fragment.
							var newContent = _contentRepository.Get<IContent>(referenceInCmp);
							var newUrlFragment = new UrlFragment($"~/link/{newContent.ContentGuid.ToString("N")}.aspx");
							newXhtml.Fragments.Add(newUrlFragment);
							updated = true;
						}
						else
						{
							newXhtml.Fragments.Add(fragment);
						}
					}
					else
					{
						newXhtml.Fragments.Add(fragment);
					}
				}

				contentToUpdate.Property[property.Name].Value = newXhtml;
			}
		}

		return updated;
	}

	/// <summary>
	/// Passes the configured licence key and ProductName to Validator.ValidateNameAsync and returns its
	/// answer.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private async Task<bool> InitialCheck()
	{
		var res = await Validator.ValidateNameAsync(_options.Value.LicenseKey, ProductName, false);

		return res;
	}

	/// <summary>
	/// Handlers run synchronously, so an exception thrown by a handler propagates out of
	/// CreateAssetMigrationResult and then out of MoveAssetToCmp.
	/// </summary>
	private void OnContentMigrated(AssetMigrationResult assetMigrationResult)
	{
		var eventArgs = new ContentMigrationEventArgs(assetMigrationResult);
		ContentMigrated?.Invoke(this, eventArgs);
	}
}
