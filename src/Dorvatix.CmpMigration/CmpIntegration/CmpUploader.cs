/*
 * Wraps the CMP calls the migration needs. Upload asks for an upload URL and form fields, posts
 * the file as multipart form data to that URL, and returns the storage key, which CreateAsset then
 * registers as an asset in a folder. TryFindAssetByName looks for an existing asset with the same
 * name in one folder, and ConvertToAssetType maps CMP type names to DAM asset types. The CMP
 * client is fetched from the service locator on every call, and the class holds no state.
 */
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.ServiceLocation;
using Optimizely.Cmp.Client;

namespace Dorvatix.CmpMigration.CmpIntegration;
#pragma warning disable episerver

public class CmpUploader
{
	private ICmpClient GetCmpClient()
	{
		return ServiceLocator.Current.GetInstance<ICmpClient>();
	}

	public async Task<CmpUploadUrlDto> GetUploadUrl()
	{
		return await GetCmpClient().SendAsync<CmpUploadUrlDto>("upload-url", HttpMethod.Get);
	}

	/// <summary>
	/// Each field from the upload-URL response is sent as a text part, with null values as an empty
	/// string, and the file follows as the part named 'file'. Only 204 No Content counts as
	/// success; any other status throws with the code and the response body.
	/// </summary>
	private async Task UploadFile(string uploadUrl, Dictionary<string, object> uploadMetaFields, Stream stream, string name)
	{
		using var httpClient = new HttpClient();

		using var form = new MultipartFormDataContent();

		foreach (var metaField in uploadMetaFields)
		{
			form.Add(new StringContent(metaField.Value?.ToString() ?? ""), metaField.Key);
		}

		var content = new StreamContent(stream);
		content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

		form.Add(content, "file", name);

		var response = await httpClient.PostAsync(uploadUrl, form);
		if (response.StatusCode != System.Net.HttpStatusCode.NoContent)
		{
			var responseContent = await response.Content.ReadAsStringAsync();
			throw new ApplicationException(string.Format("Cannot upload file to CMP: {0}, {1}", response.StatusCode, responseContent));
		}
	}

	/// <summary>
	/// Throws when the response has no 'key' field. The key returned is read from the same response
	/// whose URL and fields were used for the post.
	/// </summary>
	public async Task<string?> Upload(Stream stream, string name)
	{
		var uploadUrlDto = await GetUploadUrl();

		if (!uploadUrlDto.Upload_meta_fields.ContainsKey("key"))
			throw new ApplicationException("Key was not returned");

		await UploadFile(uploadUrlDto.Url, uploadUrlDto.Upload_meta_fields, stream, name);
		return uploadUrlDto.Upload_meta_fields["key"]?.ToString();
	}

	/// <summary>
	/// Searches only folderId, excluding subfolders, by the name without its extension. A result is
	/// accepted when its title equals the full name, or when its title equals the base name and its
	/// file extension equals Path.GetExtension's dotted extension, all ignoring case. E.g.
	/// 'Logo.PNG' matches the title 'logo.png'. Returns the first match in response order, or null.
	/// </summary>
	public async Task<CmpAssetPostResultDto?> TryFindAssetByName(string name, string folderId)
	{
		var fileName = Path.GetFileNameWithoutExtension(name);
		var extension = Path.GetExtension(name);
		var client = GetCmpClient();
		var url = $"assets?folder_id={folderId}&include_subfolder_assets=false&search_text=" + Uri.EscapeDataString(fileName ?? string.Empty);

		var response = await client.SendAsync<AssetResponseDto>(url, HttpMethod.Get);
		if (response is not null && response.Data is not null)
		{
			foreach (var asset in response.Data)
			{
				if (asset.Title?.ToLower() == name.ToLower())
				{
					return asset;
				}

				if (asset.Title?.ToLower() == fileName.ToLower())
				{
					if (asset.File_extension?.ToLower() == extension?.ToLower())
					{
						return asset;
					}
				}
			}
		}

		return null;
	}

	/// <summary>
	/// An unknown type name throws, which fails that asset's migration.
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
			_ => throw new ApplicationException($"Unknown asset type '{type}'"),
		};
	}

	public async Task<CmpAssetPostResultDto?> CreateAsset(string key, string assetName, string folderId)
	{
		var client = GetCmpClient();

		// Titles longer than 100 characters are cut, e.g. a 120-character name keeps only its
		// first 100 characters.
		if (assetName.Length > 100)
		{
			assetName = assetName[..100];
		}

		var item = new { key = key, title = assetName, folder_id = folderId };
		return await client.SendAsync<CmpAssetPostResultDto>("assets", HttpMethod.Post, item);
	}
}
