/*
 * Mirrors the CMS content tree as CMP folders. EnsureFoldersStructure walks a content item's
 * ancestors from the top down and calls EnsureFolder for each, passing each returned id on as the
 * next parent. EnsureFolder finds folders through GetFolders, which pages through one parent's
 * children and caches the list per parent, and it removes that parent's entry after creating a
 * folder so the next lookup fetches again. ClearCache drops every entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using EPiServer;
using EPiServer.Core;
using Optimizely.Cmp.Client;

namespace Dorvatix.CmpMigration.Core;

public class FolderManager
{
    private readonly ICmpClient _client;
    private readonly IContentLoader _contentLoader;
    /// <summary>
    /// Keyed by parent folder id; root-level folders are stored under the empty string key.
    /// </summary>
    private readonly ConcurrentDictionary<string, IEnumerable<CmpFolderDto>> _cachedFolders;

    public FolderManager(ICmpClient cmpClient, IContentLoader contentLoader)
    {
        _client = cmpClient;
        _contentLoader = contentLoader;
        _cachedFolders = new ConcurrentDictionary<string, IEnumerable<CmpFolderDto>>();
    }

    public void ClearCache()
    {
        _cachedFolders.Clear();
    }

    public IEnumerable<CmpFolderDto> GetFolders(string parentFolderId = null)
    {
        var cacheKey = string.IsNullOrWhiteSpace(parentFolderId) ? string.Empty : parentFolderId;
        // A cached list is returned as is; two callers missing at the same time may both fetch,
        // and the later write wins.
        if (_cachedFolders.TryGetValue(cacheKey, out var cachedList)) return cachedList;
        
        var parentParam = string.Empty;
        if (!string.IsNullOrWhiteSpace(parentFolderId))
            parentParam = $"&parent_folder_id={parentFolderId}";
        var all = new List<CmpFolderDto>(capacity: 200);
        var offset = 0;
        while (true)
        {
            // Pages of 100 are read until an empty or short page, and the list is cached only
            // after the last page.
            var relative = $"folders?offset={offset}&page_size={PageSize}{parentParam}";
            FoldersResponse resp;
            try
            {
                resp = _client.SendAsync<FoldersResponse>(relative, HttpMethod.Get).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Failed fetching folders for parent {parentFolderId ?? "root"} at offset {offset}: {ex.Message}", ex);
            }
            if (resp?.Data == null || resp.Data.Length == 0) break;
            all.AddRange(resp.Data);
            if (resp.Data.Length < PageSize) break; // last page
            offset += resp.Data.Length;
        }
        _cachedFolders[cacheKey] = all;
        return all;
    }

    public void DeleteFolder(string folderId)
    {
        _client.SendAsync<object>($"folders/{folderId}", HttpMethod.Delete).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Matches names exactly and case-sensitively among the parent's children. With
    /// useExistingFolder the match is reused; otherwise it is deleted and a new folder of the same
    /// name is created, and a 403 from the delete is ignored so creation still goes ahead.
    /// </summary>
    public string EnsureFolder(string folderName, bool useExistingFolder, string parentFolderId = null)
    {
        var existing = GetFolders(parentFolderId).FirstOrDefault(x => x.Name == folderName);
        if (existing is not null)
        {
            if (useExistingFolder)
                return existing.Id;

            try
            {
                DeleteFolder(existing.Id);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
            {
                // Most likely the folder is not empty, we cannot delete it
            }
        }

        object addFolderPostDto;
        // At the root level the request body leaves out parent_folder_id.
        if (string.IsNullOrWhiteSpace(parentFolderId))
            addFolderPostDto = new
            {
                name = folderName
            };
        else
            addFolderPostDto = new
            {
                name = folderName,
                parent_folder_id = parentFolderId
            };

        var result = _client.SendAsync<CmpFolderDto>("folders", HttpMethod.Post, addFolderPostDto).GetAwaiter().GetResult();
        // Invalidate cache for parent folder so subsequent lookups include this new folder
        _cachedFolders.TryRemove(string.IsNullOrWhiteSpace(parentFolderId) ? string.Empty : parentFolderId, out _);
        return result.Id;
    }

    public string EnsureFoldersStructure(IContent parentContent, string cmpRootFolderId, ContentFolder cmsRootFolder)
    {
        // The ancestors are reversed so the walk runs from the top of the tree down to the parent.
        var ancestors = _contentLoader.GetAncestors(parentContent.ContentLink).ToList();
        ancestors.Reverse();

        // Remove all ancestors up to the root folder
        if (cmsRootFolder is not null)
        {
            // If the CMS root folder is not among the ancestors, IndexOf gives -1 and Skip(0)
            // keeps the whole chain.
            var rootAncestor = ancestors.FirstOrDefault(x => x.ContentLink == cmsRootFolder.ContentLink);
            var index = ancestors.IndexOf(rootAncestor);
            ancestors = ancestors.Skip(index + 1).ToList();
        }

        var parentFolderId = cmpRootFolderId;
        foreach (var content in ancestors)
        {
            // The site root and the global block folder get no CMP folder, so their children are
            // created directly under the current parent.
            if (content.ContentLink == ContentReference.RootPage)
                continue;

            if (content.ContentLink == ContentReference.GlobalBlockFolder)
                continue;

            parentFolderId = EnsureFolder(content.Name, true, parentFolderId);
        }

        return parentFolderId;
    }

    private const int PageSize = 100;
}
