/*
 * Uploads files to CMP and turns them into assets, keeping a per-folder cache of asset listings. A
 * caller runs Upload to push the bytes to an upload URL and get back a key, then calls CreateAsset
 * with that key to make the asset in a folder, which also adds the asset to the cache.
 * GetAllAssetsInFolder pages through a folder once and reuses the result, so the name lookups
 * search memory after the first call, while TryFindAssetByField always asks the server. Every call
 * blocks on the asynchronous client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using EPiServer.Cms.WelcomeIntegration.Core;
using Optimizely.Cmp.Client;

namespace Dorvatix.CmpMigration.Core;

public class CmpUploader
{
    /// <summary>
    /// Keyed by folder id; lists are replaced rather than changed in place, so a list already
    /// handed to a caller stays as it was.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<CmpAssetPostResultDto>> _folderAssetsCache;
    private readonly ICmpClient _client;

    public CmpUploader(ICmpClient cmpClient)
    {
        _client = cmpClient;
        _folderAssetsCache = new ConcurrentDictionary<string, IReadOnlyList<CmpAssetPostResultDto>>();
    }

    public CmpUploadUrlDto GetUploadUrl()
    {
        // Blocks until the client returns the upload target and the form fields that must be sent
        // along with the file.
        return _client.SendAsync<CmpUploadUrlDto>("upload-url", HttpMethod.Get).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Builds the upload form: each meta field becomes a text part with a quoted name, and the file
    /// goes last as the part "file" with its name percent-escaped.
    /// </summary>
    private void UploadFile(string uploadUrl, Dictionary<string, object> uploadMetaFields, Stream stream, string name)
    {
        using var client = new HttpClient();
        using var multipartContent = new MultipartFormDataContent();
        
        foreach (var metaField in uploadMetaFields)
        {
            var item = new StringContent($"{metaField.Value}");
            item.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = $"\"{metaField.Key}\""
            };
            multipartContent.Add(item);
        }

        var streamContent = new StreamContent(stream);
        streamContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = "\"file\"",
            FileName = $"\"{Uri.EscapeDataString(name)}\""
        };
        multipartContent.Add(streamContent);

        using var request = new HttpRequestMessage(HttpMethod.Post, uploadUrl)
        {
            Content = multipartContent
        };

        // Only 204 No Content counts as success; any other status, including 200, throws with the
        // response body in the message.
        using var response = client.Send(request);

        if (response.StatusCode != HttpStatusCode.NoContent)
        {
            var responseText = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
            throw new ApplicationException($"Cannot upload file to CMP: {response.StatusCode}, {responseText}");
        }
    }

    /// <summary>
    /// Returns the key from the upload meta fields, which is the value CreateAsset expects; the key
    /// check runs before any bytes are sent.
    /// </summary>
    public string Upload(Stream stream, string name)
    {
        var uploadDto = GetUploadUrl();

        // upload_meta_fields should contain at least a key (filename)
        if (!uploadDto.Upload_meta_fields.ContainsKey("key")) throw new ApplicationException("Key was not returned");

        UploadFile(uploadDto.Url, uploadDto.Upload_meta_fields, stream, name);

        return uploadDto.Upload_meta_fields["key"]?.ToString();
    }

    public IReadOnlyList<CmpAssetPostResultDto> GetAllAssetsInFolder(string folderId, bool forceRefresh = false)
    {
        // forceRefresh drops the cached list so the GetOrAdd below fetches the folder again.
        if (forceRefresh) _folderAssetsCache.TryRemove(folderId, out IReadOnlyList<CmpAssetPostResultDto> _);

        // With ConcurrentDictionary.GetOrAdd, concurrent first calls for one folder may each run
        // the fetch, but only one list is stored.
        return _folderAssetsCache.GetOrAdd(folderId, _ => FetchAllAssetsInternal(folderId));
    }

    /// <summary>
    /// Pages through the folder's own assets without subfolders: with 250 assets the pages hold
    /// 100, 100 and 50 and the short page ends the loop, while with exactly 200 a third request
    /// comes back empty and ends it.
    /// </summary>
    private IReadOnlyList<CmpAssetPostResultDto> FetchAllAssetsInternal(string folderId)
    {
        var all = new List<CmpAssetPostResultDto>(capacity: 200);
        var offset = 0;
        while (true)
        {
            var relativePath =
                $"assets?include_subfolder_assets=false&folder_id={folderId}&offset={offset}&page_size={PageSize}";
            AssetResponseDto page;
            try
            {
                page = _client.SendAsync<AssetResponseDto>(relativePath, HttpMethod.Get).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Failed fetching assets for folder {folderId} at offset {offset}: {ex.Message}", ex);
            }

            if (page?.Data == null || page.Data.Length == 0) break;
            all.AddRange(page.Data);
            if (page.Data.Length < PageSize) break;
            offset += page.Data.Length;
        }
        
        return all;
    }

    /// <summary>
    /// Builds a new list with the asset appended; an id already present leaves the list unchanged,
    /// and a folder with no entry is fetched whole, which takes in the new asset with the rest.
    /// </summary>
    private void AddAssetToFolderCache(string folderId, CmpAssetPostResultDto asset)
    {
        if (asset == null) return;
        _folderAssetsCache.AddOrUpdate(
            folderId,
            _ => FetchAllAssetsInternal(folderId),
            (_, existingList) =>
            {
                if (existingList.Any(a => a.Id == asset.Id)) return existingList; // already cached

                var newList = existingList.ToList();
                newList.Add(asset);
                return newList;
            });
    }

    /// <summary>
    /// Matches case-insensitively against the cached listing: for "Logo.PNG" an asset titled
    /// "logo.png" matches, as does one titled "Logo" whose extension is "png" or ".png". Duplicates
    /// by id are dropped, keeping the first.
    /// </summary>
    public IEnumerable<CmpAssetPostResultDto> TryFindAssetsByName(string name, string folderId)
    {
        var nameWithoutExtension = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name)?.TrimStart('.');
        var lowerFull = name.ToLowerInvariant();
        var lowerNameNoExt = nameWithoutExtension.ToLowerInvariant();
        var lowerExt = extension?.ToLowerInvariant();

        var matches = GetAllAssetsInFolder(folderId)
            .Where(a => a.Title != null && (
                string.Equals(a.Title, lowerFull, StringComparison.OrdinalIgnoreCase) ||
                (string.Equals(a.Title, lowerNameNoExt, StringComparison.OrdinalIgnoreCase)
                 && (string.Equals(a.File_extension, lowerExt, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(a.File_extension?.TrimStart('.'), lowerExt, StringComparison.OrdinalIgnoreCase)))))
            .ToList();

        return matches
            .GroupBy(a => a.Id)
            .Select(g => g.First())
            .ToList();
    }

    public CmpAssetPostResultDto TryFindAssetByName(string name, string folderId)
    {
        return TryFindAssetsByName(name, folderId).FirstOrDefault();
    }
    /// <summary>
    /// The one-entry filter list is serialized to JSON, its UTF-8 bytes are Base64-encoded and then
    /// URL-encoded, since Base64 can contain '+', '/' and '='. This bypasses the folder cache and
    /// returns the first hit or null; without folderId every folder is searched.
    /// </summary>
    public CmpAssetPostResultDto TryFindAssetByField(string fieldId, string[] fieldValues, string folderId = null)
    {
        var fieldFilters = new List<FieldFilter>(capacity: 1) {
            new() {
                id = fieldId,
                values = fieldValues
            }
        };
        var filterJson = System.Text.Json.JsonSerializer.Serialize(fieldFilters);
        var filterBase64 = System.Net.WebUtility.UrlEncode(Convert.ToBase64String(Encoding.UTF8.GetBytes(filterJson)));
        var relative = $"assets?fields={filterBase64}";
        if (folderId != null)
            relative += $"&folder_id={folderId}&include_subfolder_assets=false";
        AssetResponseDto assetResult;
        try
        {
            assetResult = _client.SendAsync<AssetResponseDto>(relative, HttpMethod.Get).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            throw new ApplicationException($"Failed fetching asset with fieldId={fieldId} and values {string.Join(',', fieldValues)}: {ex.Message}", ex);
        }
        return assetResult.Data.FirstOrDefault();
    }
    /// <summary>
    /// Articles, raw files and structured content all map to Document; any other type string
    /// throws.
    /// </summary>
    public DAMAssetType ConvertToAssetType(string type)
    {
        return type switch
        {
            "article" => DAMAssetType.Document,
            "image" => DAMAssetType.Image,
            "video" => DAMAssetType.Video,
            "raw_file" => DAMAssetType.Document,
            "structured_content" => DAMAssetType.Document,
            _ => throw new ApplicationException($"Unknown asset type '{type}'")
        };
    }

    /// <summary>
    /// Titles longer than 100 characters are cut to the first 100, and the created asset goes into
    /// that folder's cache so later name lookups find it without refetching.
    /// </summary>
    public CmpAssetPostResultDto CreateAsset(string key, string assetName, string folderId)
    {
        if (assetName.Length > MaxTitleLength) assetName = assetName[..MaxTitleLength];
        var result = _client.SendAsync<CmpAssetPostResultDto>(
            "assets", 
            HttpMethod.Post,
            new { key, title = assetName, folder_id = folderId })
            .GetAwaiter()
            .GetResult();
        AddAssetToFolderCache(folderId, result);
        return result;
    }

    private const int PageSize = 100;
    private const int MaxTitleLength = 100;
}

public class FieldFilter
{
    public string id { get; set; }
    public string[] values { get; set; }
}

public class CmpUploadUrlDto
{
    public string Url { get; set; }

    public Dictionary<string, object> Upload_meta_fields { get; set; }
}
