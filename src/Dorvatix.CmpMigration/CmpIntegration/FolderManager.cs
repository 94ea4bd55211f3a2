/*
 * Rebuilds the CMS folder tree as folders in CMP. Folder listings are cached per parent id, with
 * the root stored under the empty key. EnsureFoldersStructure walks a content item's ancestors
 * from the top down and calls EnsureFolder for each level. The id each call returns becomes the
 * parent of the next level. EnsureFolder either reuses a folder with the same name or deletes it
 * and creates a new one.
 */
using Optimizely.Cmp.Client;
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dorvatix.CmpMigration.CmpIntegration;

public class FolderManager
{
    private Optimizely.Cmp.Client.ICmpClient _client;
    private IContentLoader _contentLoader;
    /// <summary>
    /// Key is the parent folder id, or "" for the root listing.
    /// </summary>
    private readonly Dictionary<string, IEnumerable<CmpFolderDto>> _cachedFolders;

	public FolderManager(Optimizely.Cmp.Client.ICmpClient cmpClient, IContentLoader contentLoader)
	{
		_client = cmpClient;
		_contentLoader = contentLoader;
        _cachedFolders = new Dictionary<string, IEnumerable<CmpFolderDto>>();
    }
	public void ClearCache()
    {
        _cachedFolders.Clear();
    }

	public async Task<bool> CheckFolderExistsInRoot(string folderName)
	{
		if (string.IsNullOrWhiteSpace(folderName?.Trim()))
		{
			return false;
		}

		// Both sides are lowercased, so the check is case-insensitive, and only root-level folders
		// are searched.
		folderName = folderName.ToLower();

		return (await GetFolders(null)).ToList().Any(x => x.Name?.ToLower() == folderName);
	}

	public async Task<IEnumerable<CmpFolderDto>> GetFolders(
		string parentFolderId = null)
	{
        // A null, empty or whitespace parent all map to the "" cache key, so they share one root
        // listing.
        if (string.IsNullOrWhiteSpace(parentFolderId))
        {
            if (_cachedFolders.ContainsKey(""))
            {
                return _cachedFolders[""];
            }
        }
        else
        {
            if (_cachedFolders.ContainsKey(parentFolderId))
            {
                return _cachedFolders[parentFolderId];
            }
        }

        string extraFilters = "";
		if (!string.IsNullOrWhiteSpace(parentFolderId))
		{
			extraFilters = $"&parent_folder_id={parentFolderId}";
        }

        // Pages of 100 are read until a short page. The parent filter is added only for a
        // non-root parent.
        List<CmpFolderDto> folders = new List<CmpFolderDto>();
        FoldersResponse result;
        do
        {
            result = await _client.SendAsync<FoldersResponse>($"folders?offset={folders.Count}&page_size=100{extraFilters}", HttpMethod.Get);
            folders.AddRange(result.Data);
        }
        while (result.Data.Length == 100);

        if (string.IsNullOrWhiteSpace(parentFolderId))
        {
            parentFolderId = "";
        }

		_cachedFolders[parentFolderId] = folders;

		return folders;
	}

	public async Task<string> EnsureFolder(
		string folderName,
		bool useExistingFolder,
		string parentFolderId = null)
	{
		var allFoldersInRootOrParentFolder = await GetFolders(parentFolderId);

		// This match is case-sensitive, unlike CheckFolderExistsInRoot.
		CmpFolderDto existingFolderWithSameName = allFoldersInRootOrParentFolder.FirstOrDefault(x => x.Name == folderName);
		if (existingFolderWithSameName != null)
		{
			if (useExistingFolder)
			{
				return existingFolderWithSameName.Id;
			}

			// Not using existing folder, delete the existing folder

			try
			{
				await _client.SendAsync<object>($"folders/{existingFolderWithSameName.Id}", HttpMethod.Delete);
			}
			catch (HttpRequestException ex)
			{
				// A 403 on delete is tolerated and a new folder with the same name is still
				// created. Any other HTTP failure propagates.
				if (ex.StatusCode != HttpStatusCode.Forbidden)
				{
					throw;
				}
			}
		}

		object addFolderPostDto;
		if (string.IsNullOrWhiteSpace(parentFolderId))
		{
			addFolderPostDto = new { name = folderName };
		}
		else
		{
			addFolderPostDto = new { name = folderName, parent_folder_id = parentFolderId };
		}

		CmpFolderDto addedFolder = await _client.SendAsync<CmpFolderDto>($"folders", HttpMethod.Post, addFolderPostDto);

		// The parent's cached listing, the root's "" included, is dropped so the next GetFolders
		// call for it fetches the new folder.
		string cacheKey = string.IsNullOrWhiteSpace(parentFolderId) ? "" : parentFolderId;
		if (_cachedFolders.ContainsKey(cacheKey))
		{
			_cachedFolders.Remove(cacheKey);
		}

		return addedFolder.Id;
	}

	public async Task<string> EnsureFoldersStructure(IContent parentContent, string cmpRootFolderId, ContentFolder cmsRootFolder)
	{
		// Ancestors are reversed to put them in root-first order, so each folder is created under
		// the one before it.
		var ancestors = _contentLoader.GetAncestors(parentContent.ContentLink).ToList();
		ancestors.Reverse();

		string parentFolderId = cmpRootFolderId;

		if (cmsRootFolder != null)
		{
			// Remove all ancestors up until starting point, since starting point is already created in CMP
			var startingPoint = ancestors.FirstOrDefault(x => x.ContentLink == cmsRootFolder.ContentLink);
			// If the starting point is not among the ancestors, IndexOf gives -1 and Skip(0) keeps
			// the whole path. For example, for [Root, GlobalBlockFolder, A, B], A is created under
			// cmpRootFolderId, B under A, and B's id is returned.
			var indexOfStartingPoint = ancestors.IndexOf(startingPoint);
			ancestors = ancestors.Skip(indexOfStartingPoint + 1).ToList();
		}

		foreach (IContent content in ancestors)
		{
			// The CMS root and the global block folder have no CMP folder and are passed over.
			if (content.ContentLink == ContentReference.RootPage
				|| content.ContentLink == ContentReference.GlobalBlockFolder)
			{
				continue;
			}

			parentFolderId = await EnsureFolder(
				content.Name,
				useExistingFolder: true,
				parentFolderId: parentFolderId);
		}

		return parentFolderId;
	}
}
