/*
 * Stand-in for the Optimizely CMP REST API, a hosted service that cannot be had here. It answers
 * only the routes the CMP migration code calls (uploads, assets, folders, fields, asset field
 * values and image text), keeps all state in memory, and listens on the address in "Urls" from
 * appsettings.json or --urls on the command line, 127.0.0.1 only.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.StaticFiles;

// A file passes through three steps here: GET /upload-url reserves a key with no file behind it,
// POST /upload fills that key once, and POST /assets consumes the key into an asset whose bytes
// GET /files then serves back. Folders, field definitions and field values are kept in the same
// CmpStore, and every handler reads or changes that store only while holding a lock on it, so
// concurrent requests never see a change half-made.
CmpServerApp.Build(args).Run();

/// <summary>
/// Builds the app without starting it, so a test can start it in-process on a free loopback port
/// (--urls http://127.0.0.1:0) and read the bound address from Urls.
/// </summary>
public static class CmpServerApp
{
    private static readonly string[] FieldTypes = { "text", "text_area", "date", "simple_number", "dropdown" };

    public static WebApplication Build(string[] args)
    {
        // Settings are read beside the binary, so the server keeps its loopback address whatever
        // directory it is started from.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        });
        var app = builder.Build();
        var store = new CmpStore();
        var contentTypes = new FileExtensionContentTypeProvider();

        // Upload and content URLs must be absolute on this server, and with port 0 only the
        // running server knows its port.
        string Self() => app.Urls.First().TrimEnd('/');

        app.MapGet("/upload-url", () =>
        {
            var key = CmpStore.NewId();
            lock (store) store.Uploads[key] = null;
            return new { url = Self() + "/upload", upload_meta_fields = new Dictionary<string, string> { ["key"] = key } };
        });

        app.MapPost("/upload", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType) return Results.Problem("A multipart form is expected.", statusCode: 400);
            var form = await request.ReadFormAsync();
            var key = form["key"].ToString();
            var file = form.Files["file"];
            if (file == null) return Results.Problem("The form has no part \"file\".", statusCode: 400);

            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            lock (store)
            {
                if (!store.Uploads.TryGetValue(key, out var earlier) || earlier != null) return Results.Problem($"Upload key '{key}' was not issued or is used.", statusCode: 400);
                // One caller percent-escapes the file name and the other sends it as it is.
                store.Uploads[key] = new CmpUpload(Uri.UnescapeDataString(file.FileName), buffer.ToArray());
            }
            return Results.NoContent();
        });

        app.MapGet("/assets", (string folder_id, bool? include_subfolder_assets, string search_text, string fields, int? offset, int? page_size) =>
        {
            lock (store)
            {
                IEnumerable<CmpAsset> found = store.Assets;
                if (!string.IsNullOrEmpty(folder_id))
                {
                    var folderIds = include_subfolder_assets == true ? store.FolderTree(folder_id) : new HashSet<string> { folder_id };
                    found = found.Where(a => a.FolderId != null && folderIds.Contains(a.FolderId));
                }
                if (!string.IsNullOrEmpty(search_text))
                {
                    found = found.Where(a => a.Title != null && a.Title.Contains(search_text, StringComparison.OrdinalIgnoreCase));
                }
                if (!string.IsNullOrEmpty(fields))
                {
                    // Base64 of a JSON array [{id, values}]; an asset matches when it holds one of
                    // the values of every listed field.
                    var filters = JsonSerializer.Deserialize<CmpFieldValue[]>(Encoding.UTF8.GetString(Convert.FromBase64String(fields)), JsonSerializerOptions.Web);
                    found = found.Where(a => filters.All(f => a.FieldValues.TryGetValue(f.Id ?? "", out var values) && values.Intersect(f.Values ?? []).Any()));
                }

                var all = found.ToList();
                return new { data = all.Skip(offset ?? 0).Take(page_size ?? 100).ToList(), total_count = all.Count };
            }
        });

        app.MapPost("/assets", (CmpAssetPost post) =>
        {
            lock (store)
            {
                if (post?.Key == null || !store.Uploads.TryGetValue(post.Key, out var upload) || upload == null) return Results.Problem("No file was uploaded for this key.", statusCode: 400);
                if (!string.IsNullOrEmpty(post.FolderId) && store.Folders.All(f => f.Id != post.FolderId)) return Results.Problem($"Folder '{post.FolderId}' does not exist.", statusCode: 404);

                store.Uploads.Remove(post.Key);
                var id = CmpStore.NewId();
                var mimeType = contentTypes.TryGetContentType(upload.FileName, out var known) ? known : "application/octet-stream";
                var asset = new CmpAsset
                {
                    Id = id,
                    Title = post.Title ?? upload.FileName,
                    Type = mimeType.StartsWith("image/") ? "image" : mimeType.StartsWith("video/") ? "video" : "raw_file",
                    MimeType = mimeType,
                    // With the dot, as Path.GetExtension gives it, which both callers' name
                    // matching accept.
                    FileExtension = Path.GetExtension(upload.FileName),
                    Content = new CmpContent { Type = "url", Value = $"{Self()}/files/{id}/{Uri.EscapeDataString(upload.FileName)}" },
                    FolderId = string.IsNullOrEmpty(post.FolderId) ? null : post.FolderId,
                    Bytes = upload.Bytes
                };
                store.Assets.Add(asset);
                return Results.Created($"/assets/{id}", asset);
            }
        });

        app.MapGet("/files/{id}/{*name}", (string id) =>
        {
            lock (store)
            {
                var asset = store.Assets.FirstOrDefault(a => a.Id == id);
                return asset == null ? Results.NotFound() : Results.File(asset.Bytes, asset.MimeType);
            }
        });

        app.MapGet("/assets/{id}/fields", (string id) =>
        {
            lock (store)
            {
                var asset = store.Assets.FirstOrDefault(a => a.Id == id);
                return asset == null ? Results.NotFound() : Results.Ok(new { data = store.FieldValuesOf(asset) });
            }
        });

        app.MapPut("/assets/{id}/fields", (string id, CmpFieldValue[] values) =>
        {
            lock (store)
            {
                var asset = store.Assets.FirstOrDefault(a => a.Id == id);
                if (asset == null) return Results.NotFound();
                // Every id is checked before any value is stored, so a bad entry changes nothing.
                var unknown = values.FirstOrDefault(v => store.Fields.All(f => f.Id != v.Id));
                if (unknown != null) return Results.Problem($"Field '{unknown.Id}' does not exist.", statusCode: 400);

                foreach (var value in values) asset.FieldValues[value.Id] = value.Values ?? [];
                return Results.Ok(new { data = store.FieldValuesOf(asset) });
            }
        });

        app.MapPatch("/images/{id}", (string id, CmpImagePatch patch) =>
        {
            lock (store)
            {
                var asset = store.Assets.FirstOrDefault(a => a.Id == id && a.Type == "image");
                if (asset == null) return Results.NotFound();
                asset.AltText = patch.AltText ?? asset.AltText;
                asset.Description = patch.Description ?? asset.Description;
                return Results.Ok(asset);
            }
        });

        app.MapGet("/folders", (string parent_folder_id, int? offset, int? page_size) =>
        {
            lock (store)
            {
                var parent = string.IsNullOrEmpty(parent_folder_id) ? null : parent_folder_id;
                var all = store.Folders.Where(f => f.ParentFolderId == parent).ToList();
                return new { data = all.Skip(offset ?? 0).Take(page_size ?? 100).ToList(), total_count = all.Count };
            }
        });

        app.MapPost("/folders", (CmpFolder post) =>
        {
            lock (store)
            {
                if (string.IsNullOrWhiteSpace(post?.Name)) return Results.Problem("A folder needs a name.", statusCode: 400);
                CmpFolder parent = null;
                if (!string.IsNullOrEmpty(post.ParentFolderId))
                {
                    parent = store.Folders.FirstOrDefault(f => f.Id == post.ParentFolderId);
                    if (parent == null) return Results.Problem($"Folder '{post.ParentFolderId}' does not exist.", statusCode: 404);
                }

                var now = DateTime.UtcNow.ToString("o");
                var folder = new CmpFolder { Id = CmpStore.NewId(), Name = post.Name, ParentFolderId = parent?.Id, Path = $"{parent?.Path}/{post.Name}", CreatedAt = now, ModifiedAt = now };
                store.Folders.Add(folder);
                return Results.Created($"/folders/{folder.Id}", folder);
            }
        });

        app.MapDelete("/folders/{id}", (string id) =>
        {
            lock (store)
            {
                var folder = store.Folders.FirstOrDefault(f => f.Id == id);
                if (folder == null) return Results.NotFound();
                if (store.Folders.Any(f => f.ParentFolderId == id) || store.Assets.Any(a => a.FolderId == id)) return Results.Problem("The folder holds assets or folders.", statusCode: 403);

                store.Folders.Remove(folder);
                return Results.NoContent();
            }
        });

        app.MapGet("/fields", (int? offset, int? page_size) =>
        {
            lock (store)
            {
                var from = offset ?? 0;
                var size = page_size ?? 100;
                string PageUrl(int at) => $"{Self()}/fields?offset={at}&page_size={size}";
                return new
                {
                    data = store.Fields.Skip(from).Take(size).ToList(),
                    pagination = new { next = from + size < store.Fields.Count ? PageUrl(from + size) : null, previous = from > 0 ? PageUrl(Math.Max(0, from - size)) : null }
                };
            }
        });

        app.MapPost("/fields", (CmpField post) =>
        {
            lock (store)
            {
                if (string.IsNullOrWhiteSpace(post?.Name)) return Results.Problem("A field needs a name.", statusCode: 400);
                if (!FieldTypes.Contains(post.Type)) return Results.Problem($"Field type '{post.Type}' is not one of {string.Join(", ", FieldTypes)}.", statusCode: 400);
                if (post.Type == "dropdown" && (post.Choices == null || post.Choices.Count == 0)) return Results.Problem("A dropdown needs choices.", statusCode: 400);

                post.Id = CmpStore.NewId();
                if (post.Type == "dropdown")
                {
                    foreach (var choice in post.Choices) choice.Id = CmpStore.NewId();
                    post.IsMultiSelect ??= false;
                }
                else
                {
                    post.IsMultiSelect = null;
                    post.Choices = null;
                }
                store.Fields.Add(post);
                return Results.Created($"/fields/{post.Id}", post);
            }
        });

        return app;
    }
}
