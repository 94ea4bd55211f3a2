/*
 * Stand-in for the ImageVault server, which is not served here: a minimal API on 127.0.0.1 over an
 * ImageBank folder. It issues tokens to the one configured client identity and secret and answers
 * the routes the ImageVault SDK stand-in calls: vaults, media items, media, thumbnails and a find
 * by query. Everything but the token route and thumbnails needs a valid token, among it the file
 * bytes at the published and conversion URLs. Thumbnails stay open because the browser screen shows
 * them straight from here. Conversions and thumbnails return the original bytes: nothing is
 * resized or edited.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

namespace ImageVaultServer
{
    public static class ImageVaultServerApp
    {
        private const int TokenLifetimeSeconds = 3600;

        /// <summary>
        /// Builds the server without starting it; a missing bank folder throws here. Settings come from the "ImageVaultServer" section
        /// (Port, BankFolder, ClientIdentity, ClientSecret) of appsettings.json or the command
        /// line, where --port and --bank are short forms. Port 0 takes a free port, which app.Urls
        /// names once the app has started.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            // The content root is the build output, so appsettings.json is found from any working
            // directory; a relative bank folder is taken from the working directory.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Configuration.AddCommandLine(args, new Dictionary<string, string>
            {
                ["--port"] = "ImageVaultServer:Port",
                ["--bank"] = "ImageVaultServer:BankFolder"
            });
            var settings = builder.Configuration.GetSection("ImageVaultServer");
            builder.WebHost.UseUrls($"http://127.0.0.1:{settings.GetValue<int>("Port")}");

            var app = builder.Build();
            var bank = ImageBank.Load(settings["BankFolder"]);
            var tokens = new ConcurrentDictionary<string, DateTimeOffset>();
            var contentTypes = new FileExtensionContentTypeProvider();

            app.Use(async (context, next) =>
            {
                var path = context.Request.Path;
                if (!path.StartsWithSegments("/apiv2/oauth") && !path.StartsWithSegments("/thumbnails") && !HasValidToken(context.Request, tokens))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }

                await next();
            });

            app.MapPost("/apiv2/oauth/token", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                if (form["client_id"] != settings["ClientIdentity"] || form["client_secret"] != settings["ClientSecret"])
                {
                    return Results.Json(new { error = "invalid_client" }, statusCode: StatusCodes.Status401Unauthorized);
                }

                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                tokens[token] = DateTimeOffset.UtcNow.AddSeconds(TokenLifetimeSeconds);
                return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = TokenLifetimeSeconds });
            });

            app.MapGet("/apiv2/vaults", (string include = null) => bank.Vaults.Select(vault => new
            {
                vault.Id,
                vault.Name,
                MetadataDefinitions = Includes(include).Contains("MetadataDefinitions")
                    ? bank.MetadataNames.Select((name, index) => new { Id = index + 1, Name = name })
                    : null
            }));

            app.MapGet("/apiv2/mediaitems", (int? id = null, string include = null) =>
                ById(bank, id).Select(item => ItemJson(item, Includes(include), null)));

            app.MapPost("/apiv2/mediaitems/find", (JsonObject query) =>
            {
                var ids = Numbers(query["filter"]?["id"]);
                var vaultIds = Numbers(query["filter"]?["vaultId"]);
                var populate = query["populate"];
                var include = (bool?)populate?["publishDetails"] == true ? Includes("PublishInformation") : Includes(null);
                var formats = populate?["mediaFormats"] as JsonArray ?? new JsonArray();

                return bank.Items
                    .Where(item => (ids.Count == 0 || ids.Contains(item.Id)) && (vaultIds.Count == 0 || vaultIds.Contains(item.VaultId)))
                    .Select(item => ItemJson(item, include, formats.Select(format => new { Url = $"{item.Id}/{FormatKey(format)}/{FileName(item)}" }).ToList()));
            });

            app.MapGet("/apiv2/media", (int? id = null) => ById(bank, id).Select(item => new
            {
                item.Id,
                item.Name,
                Url = $"/imagevault/publishedmedia/{item.Id}/{FileName(item)}"
            }));

            app.MapGet("/apiv2/thumbnails", (HttpRequest request, int? id = null, int? width = null, int? height = null) =>
            {
                var size = width.HasValue && height.HasValue ? $"{width}x{height}" : "original";
                return ById(bank, id).Select(item => new
                {
                    item.Id,
                    Url = $"{request.Scheme}://{request.Host}/thumbnails/{item.Id}/{size}/{FileName(item)}"
                });
            });

            app.MapGet("/publishedmedia/{id:int}/{name}", (int id) => FileOf(bank, id, contentTypes));
            app.MapGet("/apiv2/mediastreamservice/{id:int}/{format}/{name}", (int id) => FileOf(bank, id, contentTypes));
            app.MapGet("/thumbnails/{id:int}/{size}/{name}", (int id) => FileOf(bank, id, contentTypes));

            return app;
        }

        /// <summary>
        /// The SDK sends "Bearer" and the token; the migration's downloads send the bare token.
        /// </summary>
        private static bool HasValidToken(HttpRequest request, ConcurrentDictionary<string, DateTimeOffset> tokens)
        {
            string header = request.Headers.Authorization;
            var token = header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..] : header;
            return token != null && tokens.TryGetValue(token, out var expires) && expires > DateTimeOffset.UtcNow;
        }

        private static HashSet<string> Includes(string include)
        {
            return new HashSet<string>((include ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);
        }

        private static IEnumerable<BankItem> ById(ImageBank bank, int? id)
        {
            return bank.Items.Where(item => id == null || item.Id == id);
        }

        private static List<int> Numbers(JsonNode node)
        {
            return node is JsonArray array ? array.Select(number => (int)number).ToList() : new List<int>();
        }

        private static string FileName(BankItem item)
        {
            return Uri.EscapeDataString(item.Name);
        }

        /// <summary>
        /// The related collections go out only when asked for, as null otherwise.
        /// </summary>
        private static object ItemJson(BankItem item, HashSet<string> include, object mediaConversions)
        {
            return new
            {
                item.Id,
                item.Name,
                item.VaultId,
                item.Details.State,
                item.Details.DateAdded,
                item.Details.AddedBy,
                Categories = include.Contains("Categories") ? item.Details.Categories.Select(name => new { Name = name }) : null,
                Agreements = include.Contains("Agreements") ? item.Details.Agreements : null,
                PublishInformation = include.Contains("PublishInformation") ? item.Details.PublishInformation : null,
                Metadata = include.Contains("Metadata") ? item.Details.Metadata.Select(value => new { Name = value.Key, value.Value }) : null,
                MediaConversions = mediaConversions
            };
        }

        /// <summary>
        /// A thumbnail format is named after its effects, so each set of effects gets a conversion
        /// URL of its own.
        /// </summary>
        private static string FormatKey(JsonNode format)
        {
            if ((string)format["$type"] != "Thumbnail")
            {
                return "original";
            }

            var effects = format["effects"]?.ToJsonString() ?? "[]";
            return "effects-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(effects)))[..12].ToLowerInvariant();
        }

        private static IResult FileOf(ImageBank bank, int id, FileExtensionContentTypeProvider contentTypes)
        {
            var item = bank.Items.FirstOrDefault(candidate => candidate.Id == id);
            if (item == null)
            {
                return Results.NotFound();
            }

            return Results.File(item.Path, contentTypes.TryGetContentType(item.Path, out var contentType) ? contentType : "application/octet-stream");
        }
    }
}
