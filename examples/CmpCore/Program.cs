/*
 * The short example for the Dorvatix.CmpMigration.Core library (003), run against the CMP server
 * stand-in (Cmp:BaseUrl) with the example site's CMS content. It registers the library as a
 * caller would, mirrors the CMS folder path of a media item (CmsMediaItem) below a CMP root folder,
 * uploads the local file given on the command line there, finds it again, then reuses or creates
 * a text field, sets it on the asset, reads it back and finds the asset by it, printing each result.
 * Run from this folder: dotnet run -- <file>
 */
using Dorvatix.CmpMigration.Core;
using Dorvatix.Example;
using EPiServer;
using EPiServer.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Optimizely.Cmp.Client;

if (args.Length == 0 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("Usage: dotnet run -- <file to upload>");
    return 1;
}

var builder = Host.CreateApplicationBuilder(args.Skip(1).ToArray());
builder.Services.AddCmsStandIn(builder.Configuration);
builder.Services.AddCmpClient(builder.Configuration);
builder.Services.AddCmpMigration();
using var host = builder.Build();

var contentLoader = host.Services.GetRequiredService<IContentLoader>();
var folderManager = host.Services.GetRequiredService<FolderManager>();
var uploader = host.Services.GetRequiredService<CmpUploader>();
var fieldsRepository = host.Services.GetRequiredService<FieldsRepository>();

var media = contentLoader.Get<ImageFile>(ContentReference.Parse(builder.Configuration["CmsMediaItem"]));
var cmsPath = string.Join("/", contentLoader.GetAncestors(media.ContentLink).Reverse().Skip(2).Select(x => x.Name));
var rootFolderId = folderManager.EnsureFolder(builder.Configuration["CmpRootFolder"], useExistingFolder: true);
var folderId = folderManager.EnsureFoldersStructure(media, rootFolderId, null);
Console.WriteLine($"CMS folder of {media.Name}: {cmsPath}");
Console.WriteLine($"CMP root folder: {rootFolderId}, mirrored folder: {folderId}");
for (var parent = rootFolderId; parent != null;)
{
    var child = folderManager.GetFolders(parent).FirstOrDefault();
    if (child != null)
        Console.WriteLine($"  folder {child.Id} '{child.Name}' in {parent}");
    parent = child?.Id;
}

var name = Path.GetFileName(args[0]);
string key;
using (var stream = File.OpenRead(args[0]))
    key = uploader.Upload(stream, name);
var asset = uploader.CreateAsset(key, name, folderId);
Console.WriteLine($"Uploaded {name}: asset {asset.Id} ({asset.type}, {asset.Mime_type}) at {asset.Content.Value}");
Console.WriteLine($"Found by name: {string.Join(", ", uploader.TryFindAssetsByName(name, folderId).Select(x => x.Id))}");
Console.WriteLine($"Assets in the folder: {string.Join(", ", uploader.GetAllAssetsInFolder(folderId, forceRefresh: true).Select(x => $"{x.Id} '{x.Title}'"))}");

// Reuse a 'Source' field CMP already has (an earlier run made it); AddFieldToAsset sets the first of that name.
var fieldId = fieldsRepository.GetFields().FirstOrDefault(x => x.name == "Source")?.id
    ?? fieldsRepository.AddText("Source", "Where the asset came from");
// One value a run, so that the search below finds this run's asset, not an earlier one in the folder.
var source = $"CmpCore example, {DateTime.UtcNow:O}";
fieldsRepository.AddFieldToAsset(asset.Id, new[] { new KeyValuePair<string, object>("Source", source) });
Console.WriteLine($"Field 'Source': {fieldId}");
foreach (var field in fieldsRepository.GetFieldsOfAsset(asset.Id).data)
    Console.WriteLine($"  asset field {field.id} '{field.name}' = {string.Join(", ", field.values ?? Array.Empty<string>())}");
Console.WriteLine($"Found by field: {uploader.TryFindAssetByField(fieldId, new[] { source }, folderId)?.Id}");
return 0;
