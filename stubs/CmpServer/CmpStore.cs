/*
 * The in-memory state of the CMP stand-in server (Program.cs): issued upload keys and uploaded
 * files, folders, assets with their bytes and field values, and field definitions. Member names are
 * written snake_case on the wire (folder_id, mime_type), as the CMP calls expect.
 */
using System.Text.Json.Serialization;

public class CmpStore
{
    /// <summary>
    /// Keyed by upload key; null until the file for that key has been posted, and removed once an
    /// asset is made from it.
    /// </summary>
    public Dictionary<string, CmpUpload> Uploads { get; } = new();
    public List<CmpFolder> Folders { get; } = new();
    public List<CmpAsset> Assets { get; } = new();
    public List<CmpField> Fields { get; } = new();

    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// The folder and every folder below it, for listings that include subfolder assets.
    /// </summary>
    public HashSet<string> FolderTree(string folderId)
    {
        var ids = new HashSet<string> { folderId };
        var added = true;
        while (added)
        {
            added = false;
            foreach (var folder in Folders)
            {
                if (folder.ParentFolderId != null && ids.Contains(folder.ParentFolderId) && ids.Add(folder.Id)) added = true;
            }
        }
        return ids;
    }

    /// <summary>
    /// The values set on an asset, each with its field's name and type.
    /// </summary>
    public List<CmpFieldValue> FieldValuesOf(CmpAsset asset)
    {
        return asset.FieldValues
            .Select(kv => Fields.First(f => f.Id == kv.Key))
            .Select(f => new CmpFieldValue { Id = f.Id, Name = f.Name, Type = f.Type, Values = asset.FieldValues[f.Id] })
            .ToList();
    }
}

public record CmpUpload(string FileName, byte[] Bytes);

public class CmpFolder
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string ParentFolderId { get; set; }
    public string Path { get; set; }
    public string CreatedAt { get; set; }
    public string ModifiedAt { get; set; }
}

public class CmpAssetPost
{
    public string Key { get; set; }
    public string Title { get; set; }
    public string FolderId { get; set; }
}

public class CmpAsset
{
    public string Id { get; set; }
    public string Title { get; set; }
    public string Type { get; set; }
    public string MimeType { get; set; }
    public string FileExtension { get; set; }
    public CmpContent Content { get; set; }
    public string FolderId { get; set; }
    public string AltText { get; set; }
    public string Description { get; set; }
    [JsonIgnore] public byte[] Bytes { get; set; }
    [JsonIgnore] public Dictionary<string, string[]> FieldValues { get; } = new();
}

public class CmpContent
{
    public string Type { get; set; }
    public string Value { get; set; }
}

public class CmpImagePatch
{
    public string AltText { get; set; }
    public string Description { get; set; }
}

public class CmpField
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string HelperText { get; set; }
    public bool IsActive { get; set; }
    public string Type { get; set; }
    public bool? IsMultiSelect { get; set; }
    public List<CmpChoice> Choices { get; set; }
}

public class CmpChoice
{
    public string Id { get; set; }
    public string Name { get; set; }
}

/// <summary>
/// One field's values on an asset: sent as {type, id, values} by the PUT and by the fields filter of
/// the asset listing, answered with the name added.
/// </summary>
public class CmpFieldValue
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public string[] Values { get; set; }
}
