/*
 * Copies mapped CMS media properties onto an asset in CMP. Import splits the mapping in two: alt
 * text and description go to the image endpoint through UpdateImage, and the other mapped
 * properties go through AddField. AddField matches each target name against the CMP field
 * definitions, which are fetched once and cached, then sends every value in one PUT. ClearCache
 * makes the next call fetch the definitions again.
 */
using EPiServer.Core;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Dorvatix.CmpMigration.CmpIntegration;

public class FieldsRepository
{
	private Optimizely.Cmp.Client.ICmpClient _client;
	private IEnumerable<CmpFieldDefinition> _fields;

	public FieldsRepository(Optimizely.Cmp.Client.ICmpClient cmpClient)
	{
		_client = cmpClient;
	}
	public async Task<IEnumerable<CmpFieldDefinition>> GetFields()
	{
		// The cached list is reused for the life of the instance, so fields created in CMP later
		// are not seen until ClearCache is called.
		if (_fields != null)
		{
			return _fields;
		}

		CmpFieldsResponse response = await _client.SendAsync<CmpFieldsResponse>("fields?offset=0&page_size=100", HttpMethod.Get);

		_fields = response.data;

		return _fields;
	}
	public void ClearCache()
	{
		_fields = null;
	}

	public async Task AddField(string assetId, IEnumerable<KeyValuePair<string, object>> fieldValues)
	{
		// Empty input returns before the field definitions are loaded, so no request is made.
		if (!fieldValues.Any())
		{
			return;
		}

		var url = $"assets/{assetId}/fields";
		List<CmpFieldDefinition> fields = (await GetFields()).ToList();
		List<FieldPutDto> updates = new List<FieldPutDto>();

		foreach (KeyValuePair<string, object> item in fieldValues)
		{
			// Names are compared exactly and case-sensitively against the CMP field names, which
			// are the values of the import mapping.
			CmpFieldDefinition field = fields.FirstOrDefault(x => x.Name == item.Key);
			if (field is null)
			{
				// One unknown name stops the whole batch before anything is sent, and the message
				// lists the names that do exist.
				throw new InvalidOperationException($"Field '{item.Key}' not found. Available fields: {string.Join(", ", fields.Select(x => x.Name))}");
			}

			updates.Add(new FieldPutDto
			{
				id = field.Id,
				type = field.type,
				values = new string[] { item.Value?.ToString() }
			});
		}

		try
		{
			await _client.SendAsync<CmpAssetPostResultDto>(url, HttpMethod.Put, updates.Select(x => new { x.type, x.id, x.values }).ToArray());
		}
		catch (Exception ex)
		{
			throw new ApplicationException($"Cannot set the fields of asset {assetId}: {ex.Message}", ex);
		}
	}

	public async Task UpdateImage(string assetId, string altText, string description)
	{
		// The PATCH is skipped only when both values are blank. If just one is given, a null for
		// the other is sent as an empty string.
		if (string.IsNullOrWhiteSpace(altText)
			&& string.IsNullOrWhiteSpace(description))
		{
			return;
		}

		var url = $"images/{assetId}";

		try
		{
			await _client.SendAsync<CmpAssetPostResultDto>(
				url,
				HttpMethod.Patch,
				new { description = description ?? "", alt_text = altText ?? "" });
		}
		catch (Exception ex)
		{
			throw new ApplicationException($"Cannot set the alt text and description of image {assetId}: {ex.Message}", ex);
		}
	}

	public async Task Import(IContentMedia contentMedia, CmpAssetPostResultDto asset, Dictionary<string, string> fieldsToImport)
	{
		// Keys are CMS property names and values are CMP targets, which are either field names or
		// the two CmpImageAttributes constants.
		if (fieldsToImport == null || !fieldsToImport.Any())
		{
			return;
		}

		if (contentMedia is ImageData)
		{
			// Each value comes from the first mapping entry that targets that attribute and whose
			// CMS property exists on the media.
			await UpdateImage(asset.Id, GetValue(CmpImageAttributes.AltText), GetValue(CmpImageAttributes.Description));
		}

		if (fieldsToImport.Keys.Any(x => contentMedia.Property.Contains(x)))
		{
			List<KeyValuePair<string, object>> cmsFields = new List<KeyValuePair<string, object>>();

			foreach (KeyValuePair<string, string> field in fieldsToImport)
			{
				// Alt text and description were handled by UpdateImage above, so they are left out
				// here because they would not match any field definition.
				if (field.Value == CmpImageAttributes.AltText
				|| field.Value == CmpImageAttributes.Description)
				{
					continue;
				}

				if (contentMedia.Property.Contains(field.Key))
				{
					// The whole property object is passed, and AddField turns it into the sent
					// string with ToString.
					cmsFields.Add(new KeyValuePair<string, object>(field.Value, contentMedia.Property[field.Key]));
				}
			}

			await AddField(asset.Id, cmsFields);
		}

		string GetValue(string value)
		{
			foreach (KeyValuePair<string, string> field in fieldsToImport)
			{
				if (field.Value == value
					&& contentMedia.Property.Contains(field.Key))
				{
					// A property whose value is not a string gives null here.
					return contentMedia.Property[field.Key]?.Value as string;
				}
			}

			return null;
		}
	}

	public class FieldPutDto
	{
		public string id { get; set; }
		public string type { get; set; }
		public string[] values { get; set; }
	}
}
