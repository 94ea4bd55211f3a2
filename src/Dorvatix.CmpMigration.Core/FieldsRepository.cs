using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using EPiServer.Core;
using Optimizely.Cmp.Client;

namespace Dorvatix.CmpMigration.Core;

public class FieldsRepository
{
    private readonly ICmpClient _client;

    public FieldsRepository(ICmpClient cmpClient)
    {
        _client = cmpClient;
    }

    /// <summary>
    /// Returns a single page of definitions; reading more needs a later offset.
    /// </summary>
    public IEnumerable<CmpFieldDefinition> GetFields(int offset = 0, int pageSize = 100)
    {
        return _client.SendAsync<CmpFieldsResponse>($"fields?offset={offset}&page_size={pageSize}", HttpMethod.Get).GetAwaiter().GetResult().data;
    }
    public class FieldAddResponseDto
    {
        public string id { get; set; }
    }

    /// <summary>
    /// Posts a new active field and returns the id the server assigns; the Add helpers below only
    /// choose the type string.
    /// </summary>
    public string AddField(string type, string name, string helper_text)
    {
        return _client.SendAsync<FieldAddResponseDto>("fields", HttpMethod.Post, new {
            name,
            helper_text,
            is_active = true,
            type
        }).GetAwaiter().GetResult().id;
    }
    public string AddText(string name, string helperText)
    {
        return AddField("text", name, helperText);
    }
    public string AddTextArea(string name, string helperText)
    {
        return AddField("text_area", name, helperText);
    }
    public string AddDate(string name, string helperText)
    {
        return AddField("date", name, helperText);
    }
    public string AddNumber(string name, string helperText)
    {
        return AddField("simple_number", name, helperText);
    }
    /// <summary>
    /// Each choice string becomes an object with a name property in the posted choices array.
    /// </summary>
    public string AddDropdownField(string name, string helper_text, bool isMultiSelect, string[] choices)
    {
        return _client.SendAsync<FieldAddResponseDto>("fields", HttpMethod.Post, new {
            name,
            helper_text,
            is_active = true,
            type = "dropdown",
            is_multi_select = isMultiSelect,
            choices = choices.Select(x => new { name = x }).ToArray()
        }).GetAwaiter().GetResult().id;
    }

    public CmpFieldsResponse GetFieldsOfAsset(string assetId)
    {
        var url = $"assets/{assetId}/fields";
        return _client.SendAsync<CmpFieldsResponse>(url, HttpMethod.Get).GetAwaiter().GetResult();
    }
    /// <summary>
    /// Returns null without a request when there are no values. Each name is looked up among the
    /// definitions from one request at offset 0 with page size 100, and an unknown name throws
    /// listing the names found. Every value is sent as a one-element array built with ToString, so
    /// a null value becomes a null entry.
    /// </summary>
    public CmpFieldsResponse AddFieldToAsset(
        string assetId,
        IEnumerable<KeyValuePair<string, object>> fieldValues)
    {
        if (!fieldValues.Any()) return null;

        var url = $"assets/{assetId}/fields";

        var availableFields = GetFields(0, 100).ToList();
        var dto = new List<FieldPutDto>();

        foreach (var kv in fieldValues)
        {
            var fieldDef = availableFields.FirstOrDefault(x => x.name == kv.Key);
            if (fieldDef == null) throw new InvalidOperationException($"Field '{kv.Key}' not found. Available fields: {string.Join(", ", availableFields.Select(x => x.name))}");
            
            var field = new FieldPutDto 
            {
                id = fieldDef.id,
                type = fieldDef.type,
                values = new[] { kv.Value?.ToString() }
            };
            dto.Add(field);
        }
        return _client.SendAsync<CmpFieldsResponse>(url, HttpMethod.Put, dto.Select(x => new {
            type = x.type,
            id = x.id,
            values = x.values
        }).ToArray()).GetAwaiter().GetResult();
    }

    public class FieldPutDto
    {
        public string id { get; set; }
        public string type { get; set; }
        public string[] values { get; set; }
    }

    /// <summary>
    /// Does nothing when both texts are blank; otherwise a null one is sent as an empty string, and
    /// a failed PATCH throws with the asset id.
    /// </summary>
    public void UpdateImage(string assetId, string altText, string description)
    {
        if (string.IsNullOrWhiteSpace(altText) && string.IsNullOrWhiteSpace(description)) return;
        
        var url = $"images/{assetId}";
        try
        {
            _client.SendAsync<CmpAssetPostResultDto>(url, HttpMethod.Patch, new
            {
                description = description ?? "",
                alt_text = altText ?? ""
            }).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            throw new ApplicationException($"Failed updating alt text and description of image {assetId}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// fieldsToImport maps a CMS property name to a CMP field name, where alt_text and description
    /// mark image attributes rather than fields; a null or empty map returns at once.
    /// </summary>
    public void Import(IContentMedia contentMedia, CmpAssetPostResultDto asset, Dictionary<string, string> fieldsToImport)
    {
        if (fieldsToImport == default || fieldsToImport.Any() == false) return;

        if (contentMedia is ImageData)
        {
            UpdateImage(asset.Id, GetByValue(CmpImageAttributes.AltText), GetByValue(CmpImageAttributes.Description));
            // Returns the value of the first mapped property that targets the given name and
            // exists on the media, or null when there is none or its value is not a string.
            string GetByValue(string value)
            {
                foreach (var field in fieldsToImport)
                {
                    if (field.Value == value && contentMedia.Property.Contains(field.Key))
                    {
                        return contentMedia.Property[field.Key]?.Value as string;
                    }
                }
                return null;
            }
        }
        if (fieldsToImport.Keys.Any(x => contentMedia.Property.Contains(x)))
        {
            var cmsFields = new List<KeyValuePair<string, object>>();

            foreach (var field in fieldsToImport)
            {
                if (field.Value == CmpImageAttributes.AltText || field.Value == CmpImageAttributes.Description) continue;
                if (contentMedia.Property.Contains(field.Key)) cmsFields.Add(new KeyValuePair<string, object>(field.Value, contentMedia.Property[field.Key]));
            }

            try
            {
                AddFieldToAsset(asset.Id, cmsFields);
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Failed importing fields to asset {asset.Id}: {ex.Message}", ex);
            }
        }
    }
}

public class CmpFieldsResponse
{
    public IEnumerable<CmpFieldDefinition> data { get; set; }
}
