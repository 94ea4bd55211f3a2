/*
 * The example site end to end: its screens, a vault migration through the migration endpoints,
 * and the sign-in and rendering settings as the site applies them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dorvatix.Common;
using Dorvatix.Example;
using Dorvatix.ImageVaultMigration.Controllers;
using EPiServer;
using EPiServer.Core;
using Microsoft.Extensions.Options;
using Xunit;

namespace Dorvatix.Tests;

public class SiteTests : IClassFixture<ExampleSite>
{
    /// <summary>
    /// Base path of the ImageVault migration module's controllers; each endpoint name is appended
    /// to it.
    /// </summary>
    private const string ImageVault = "/EPiServer/Dorvatix.ImageVaultMigration/";
    private readonly ExampleSite _site;

    public SiteTests(ExampleSite site) => _site = site;

    /// <summary>
    /// The whole response body is parsed as JSON and its root returned, whether that root is an
    /// object, an array or a single value.
    /// </summary>
    private async Task<JsonElement> GetJson(string url) => JsonDocument.Parse(await _site.Client.GetStringAsync(url)).RootElement;

    /// <summary>
    /// Starts a migration as the screen does and polls its status until this job has completed (a
    /// job stamps the status when it starts, so an earlier job's Completed does not count). Like the
    /// screen, it polls again after a failed poll: the status can fail while the running job adds
    /// to the items it lists.
    /// </summary>
    private async Task<MigrationResult> Migrate(object request)
    {
        var started = DateTime.Now;
        var response = await _site.Client.PostAsJsonAsync(ImageVault + "ImageVaultMigration/Migrate", request);
        response.EnsureSuccessStatusCode();
        // At most 300 polls about 100 ms apart, so roughly 30 seconds. If the job never completes,
        // the loop simply ends and the phase assertion below fails.
        for (var i = 0; i < 300; i++)
        {
            var poll = await _site.Client.GetAsync(ImageVault + "ImageVaultMigration/GetMigrationStatus");
            // On a failed poll the element is default. The && in the next check short-circuits, so
            // GetProperty is never called on it.
            var status = poll.IsSuccessStatusCode ? JsonDocument.Parse(await poll.Content.ReadAsStringAsync()).RootElement : default;
            if (poll.IsSuccessStatusCode && status.GetProperty("migrationPhase").GetString() == "Completed" && status.GetProperty("currentDateTime").GetDateTime() >= started)
                break;
            await Task.Delay(100);
        }
        // Read from the site's container. EditorSiteTests watches this same instance change while
        // a job runs, so it holds the finished job's result.
        var result = _site.Get<MigrationResult>();
        Assert.Equal(MigrationPhase.Completed, result.MigrationPhase);
        Assert.Null(result.ErrorMessage);
        return result;
    }

    [Fact]
    public async Task Start_page_lists_the_available_menu_items_and_the_screens_open_with_the_licence_refused()
    {
        var start = await _site.Client.GetStringAsync("/");
        // The start page links the migration screen but not the browser screen.
        Assert.Contains("href=\"/EPiServer/Dorvatix.ImageVaultMigration/ImageVaultMigration/Index\"", start);
        Assert.DoesNotContain("ImageVaultBrowser/Index", start);

        var migration = await _site.Client.GetStringAsync(ImageVault + "ImageVaultMigration/Index");
        // Only the 1.0.0 prefix is fixed; the regex allows any suffix up to the closing quote.
        Assert.Matches("data-dorvatix-imagevault-migration-version=\"1\\.0\\.0[^\"]*\"", migration);
        Assert.Contains("data-dorvatix-is-cmp=\"False\"", migration);
        Assert.Contains("data-dorvatix-image-vault-browser-controller-url", await _site.Client.GetStringAsync(ImageVault + "ImageVaultBrowser/Index"));

        var licence = await GetJson(ImageVault + "ImageVaultMigration/CheckLicense");
        Assert.Equal("License validation", licence.GetProperty("title").GetString());
        Assert.Equal("EXAMPLE-LICENCE-KEY", _site.Get<IOptions<MigrationOptions>>().Value.LicenseKey);
    }

    [Fact]
    public async Task Cmp_screen_opens_and_its_endpoints_refuse_the_licence_keep_mappings_and_report_usage()
    {
        const string cmp = "/EPiServer/Dorvatix.CmpMigration/CmpMigration/";
        var screen = await _site.Client.GetStringAsync(cmp + "Index");
        Assert.Contains("data-dorvatix-cmp-migration-controller-url=\"/EPiServer/Dorvatix.CmpMigration/CmpMigration\"", screen);
        Assert.Contains("id=\"cmp-folder-selector\"", screen);
        Assert.Contains("src=\"/EPiServer/Dorvatix.CmpMigration/ClientResources/cmp-migration.js\"", screen);
        Assert.Equal("License validation", (await GetJson(cmp + "CheckAuthentication")).GetProperty("title").GetString());

        (await _site.Client.PostAsJsonAsync(cmp + "UpdateMigrationFields", new { fields = new[] { new { cmsName = "Copyright", cmpName = "Copyright" }, new { cmsName = "AltText", cmpName = "alt_text" } } })).EnsureSuccessStatusCode();
        Assert.Equal(new[] { "Copyright", "AltText" }, (await GetJson(cmp + "GetConfigurationFields")).EnumerateArray().Select(x => x.GetProperty("cmsName").GetString()));
        Assert.Equal(new[] { "Copyright" }, (await GetJson(cmp + "GetNotExistingFields")).GetProperty("fields").EnumerateArray().Select(x => x.GetString()));

        // Content 30 has subfolders and 34 has none. GetFolders returns an empty array here.
        Assert.True((await GetJson(cmp + "ContentHasSubfolders?contentLink=30")).GetBoolean());
        Assert.False((await GetJson(cmp + "ContentHasSubfolders?contentLink=34")).GetBoolean());
        Assert.Empty((await GetJson(cmp + "GetFolders")).EnumerateArray());

        // Content 32 migrates successfully even with the licence refused, because its first log
        // entry is AssetNotUsed. Afterwards GetProgress names it as banner.png.
        var unused = JsonDocument.Parse(await (await _site.Client.PostAsJsonAsync(cmp + "Migrate", new { contentId = "32" })).Content.ReadAsStringAsync()).RootElement;
        Assert.True(unused.GetProperty("isSuccess").GetBoolean());
        Assert.Equal((int)Common.MigrationResult.AssetMigrationResultType.AssetNotUsed, unused.GetProperty("log")[0].GetProperty("assetMigrationResultType").GetInt32());
        Assert.Equal("banner.png", (await GetJson(cmp + "GetProgress")).GetProperty("lastUpdatedContentName").GetString());
        // A used asset and a folder need the licence, which the licence stand-in refuses.
        Assert.Equal(HttpStatusCode.InternalServerError, (await _site.Client.PostAsJsonAsync(cmp + "Migrate", new { contentId = "31" })).StatusCode);
        // A folder migrated with its descendants fails in the same way as the used asset above.
        Assert.Equal(HttpStatusCode.InternalServerError, (await _site.Client.PostAsJsonAsync(cmp + "Migrate", new { contentId = "30", descendants = true })).StatusCode);
    }

    [Fact]
    public async Task Browser_endpoints_answer_authentication_vaults_counts_and_thumbnails()
    {
        Assert.True((await GetJson(ImageVault + "ImageVaultBrowser/CheckAuthentication")).GetBoolean());
        Assert.Equal(new[] { "Nature", "Products" }, (await GetJson(ImageVault + "ImageVaultBrowser/GetVaults")).EnumerateArray().Select(x => x.GetProperty("name").GetString()));
        // The count for vault 2 is 3, while the media items listing below returns two names.
        Assert.Equal(3, (await GetJson(ImageVault + "ImageVaultBrowser/GetVaultStatistics?vaultId=2")).GetInt32());
        var previews = (await GetJson(ImageVault + "ImageVaultBrowser/GetVaultMediaItems?vaultId=2")).EnumerateArray().ToList();
        Assert.Equal(new[] { "chair.png", "lamp.png" }, previews.Select(x => x.GetProperty("name").GetString()));
        // A separate client with no base address is used, so the preview URL must be absolute for
        // this request to be sent.
        using var browser = new HttpClient();
        var thumbnail = await browser.GetAsync(previews[0].GetProperty("url").GetString());
        Assert.Equal("image/png", thumbnail.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task Vault_migration_creates_media_records_mappings_sets_target_properties_and_reports()
    {
        // Every option is switched on for vault 1, with new media placed under folder 40.
        var result = await Migrate(new { TargetType = "CMS", VaultId = 1, FolderId = "40", MatchAssetsByName = true, SkipAlreadyMappedProperties = true, Recursive = true, IncludeDependencies = true, DryRun = false });

        var repository = _site.Get<IContentRepository>();
        // Children of folder 40 are keyed by name. Mappings are keyed by ImageVault item id, so
        // item 1 maps to forest.png's content link string.
        var media = repository.GetChildren<MediaData>(new ContentReference(40)).ToDictionary(x => x.Name);
        Assert.Equal(new[] { "forest.png", "lake.png", "sunset.png" }, media.Keys.Order());
        Assert.Equal(media["forest.png"].ContentLink.ToString(), result.Mappings[1]);
        Assert.Equal("Nature", ((ImageFile)media["forest.png"]).IvVaultName);

        // Page 5 is checked in every place a usage can sit: the image property, the rich text src,
        // a teaser in a list, and the Swedish language branch.
        var home = repository.Get<StandardPage>(new ContentReference(5));
        Assert.Equal(media["forest.png"].ContentLink, home.NewImage);
        Assert.Contains("src=\"/globalassets/migrated-from-imagevault/lake.png\"", home.NewMainBody.ToString());
        Assert.Equal(media["sunset.png"].ContentLink, home.Teasers[1].NewImage);
        Assert.Contains("sunset.png", repository.Get<StandardPage>(new ContentReference(5), new System.Globalization.CultureInfo("sv")).NewMainBody.ToString());
        // About already had its new image, so that usage is skipped and the value stays.
        Assert.Equal(new ContentReference(31), repository.Get<StandardPage>(new ContentReference(6)).NewImage);
        // The start page renders the migrated image through its new media URL.
        Assert.Contains("<img src=\"/globalassets/migrated-from-imagevault/forest.png\"", await _site.Client.GetStringAsync("/"));

        // The downloaded report is posted straight back as a file upload. The parsed summary must
        // count three items and the same usage total as the live result.
        var report = await _site.Client.GetAsync(ImageVault + "ImageVaultMigration/DownloadMigrationReport");
        var upload = new MultipartFormDataContent { { new ByteArrayContent(await report.Content.ReadAsByteArrayAsync()), "file", "report.json" } };
        var page = JsonDocument.Parse(await (await _site.Client.PostAsync(ImageVault + "ImageVaultMigration/UploadMigrationReport", upload)).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(3, page.GetProperty("totalItems").GetInt32());
        Assert.Equal(result.MigratedItems.Sum(x => x.AssetUsages.Count), page.GetProperty("totalUsages").GetInt32());
        // The unknown type NoSuchType does not reject the query, and the upper-case search term
        // still finds lake.png.
        var live = await GetJson(ImageVault + "ImageVaultMigration/GetPaginatedMigrationResults?types=Migrated,NoSuchType&search=LAKE");
        Assert.Equal("lake.png", live.GetProperty("items").EnumerateArray().Single().GetProperty("fileName").GetString());
    }

    [Fact]
    public async Task Effects_give_an_edited_copy_in_a_subfolder_and_blocks_in_areas_and_folders_are_updated()
    {
        // Only items 4 and 5 of vault 2 are selected, so exactly two mappings are expected.
        var result = await Migrate(new { TargetType = "CMS", VaultId = 2, FolderId = "40", SelectedItemIds = new[] { 4, 5 }, Recursive = true, IncludeDependencies = true, DryRun = false });

        var repository = _site.Get<IContentRepository>();
        Assert.Equal(2, result.Mappings.Count);
        var home = repository.Get<StandardPage>(new ContentReference(5));
        // The edited copy is named chair_ plus eight capitals or digits, and it sits in a folder
        // named after the original file.
        var copy = repository.Get<MediaData>(home.Teaser.NewImage);
        Assert.Matches("^chair_[0-9A-Z]{8}\\.png$", copy.Name);
        Assert.Equal("chair.png", repository.Get<IContent>(copy.ParentLink).Name);
        // Item 5's mapping reaches both an inline block in the page's content area and the block
        // stored as content 20.
        Assert.Equal(result.Mappings[5], home.MainContentArea.Items[0].InlineBlock.GetPropertyValue<ContentReference>("NewImage").ToString());
        Assert.Equal(result.Mappings[5], repository.Get<TeaserBlock>(new ContentReference(20)).NewImage.ToString());
    }

    [Fact]
    public async Task Dry_run_from_a_CMS_node_migrates_on_demand_without_saving_anything()
    {
        var repository = _site.Get<IContentRepository>();
        // The rich text of page 6 and the child count of folder 40 are captured as a tuple, so one
        // equality check below covers both.
        var before = (repository.Get<StandardPage>(new ContentReference(6)).NewMainBody?.ToString(), repository.GetChildren<IContent>(new ContentReference(40)).Count());

        // Only node 6 is scanned, without recursion. Its usages resolve to ImageVault items 2 and
        // 3, migrated on demand in dry-run mode.
        var result = await Migrate(new { TargetType = "CMS", MigrateFromCMSNode = "6", FolderId = "40", Recursive = false, DryRun = true });

        Assert.Equal(new[] { 2, 3 }, result.Mappings.Keys.Order());
        Assert.All(result.MigratedItems, x => Assert.Equal(ImageVaultMigration.Service.ImageVaultMigrationResultType.DryRun, x.AssetMigrationResultType));
        var mainBody = Assert.Single(result.MigratedItems, x => x.AssetUsages.Any(u => u.PropertyName == "MainBody"));
        Assert.Equal(("sunset.png", ImageVaultMigration.Service.PropertyMigrationStatus.DryRun), (mainBody.FileName, mainBody.AssetUsages.Single().PropertyMigrationStatus));
        // Equal tuples show the dry run changed neither the page nor the folder.
        Assert.Equal(before, (repository.Get<StandardPage>(new ContentReference(6)).NewMainBody?.ToString(), repository.GetChildren<IContent>(new ContentReference(40)).Count()));
    }
}

/// <summary>
/// The site for an editor outside the CMP screen's roles, rendering images through ImageVault,
/// with the verbose mode's pauses, which leave time to cancel a job.
/// </summary>
public class EditorSite : ExampleSite
{
    /// <summary>
    /// These settings override the example site's own; the SignIn:Roles value is what puts this
    /// editor outside the CMP screen's roles.
    /// </summary>
    protected override IDictionary<string, string> Settings => new Dictionary<string, string>
    {
        ["SignIn:Roles"] = "WebEditors",
        ["Dorvatix:Migration:ImageVault:UseImageVaultToRenderImages"] = "true",
        ["Dorvatix:Migration:Options:VerboseMode"] = "true"
    };
}

public class EditorSiteTests : IClassFixture<EditorSite>
{
    private readonly EditorSite _site;

    public EditorSiteTests(EditorSite site) => _site = site;

    [Fact]
    public async Task Cmp_endpoints_refuse_a_user_without_an_admin_role()
    {
        // A GET and a POST endpoint both answer Forbidden, so the role check applies to reads as
        // well as to migrations.
        Assert.Equal(HttpStatusCode.Forbidden, (await _site.Client.GetAsync("/EPiServer/Dorvatix.CmpMigration/CmpMigration/GetProgress")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await _site.Client.PostAsJsonAsync("/EPiServer/Dorvatix.CmpMigration/CmpMigration/Migrate", new { contentId = "31" })).StatusCode);
    }

    [Fact]
    public async Task A_running_migration_is_cancelled_by_its_job_id()
    {
        const string migration = "/EPiServer/Dorvatix.ImageVaultMigration/ImageVaultMigration/";
        // The live result object is polled directly to see phase and running-state changes.
        var result = _site.Get<MigrationResult>();
        // The start response is not checked here; the job id is fetched afterwards from its own
        // endpoint.
        await _site.Client.PostAsJsonAsync(migration + "Migrate", new { TargetType = "CMS", VaultId = 1, FolderId = "40", Recursive = true, DryRun = true });
        var jobId = JsonDocument.Parse(await _site.Client.GetStringAsync(migration + "GetMigrationJobId")).RootElement.GetGuid();
        // Waits up to about 5 seconds for UpdatingProperties, so the cancel arrives while the job
        // is partway through.
        for (var i = 0; i < 100 && result.MigrationPhase != MigrationPhase.UpdatingProperties; i++)
            await Task.Delay(50);

        (await _site.Client.PostAsJsonAsync(migration + "CancelMigrationJob", new { id = jobId })).EnsureSuccessStatusCode();
        // Waits up to about 10 seconds for the cancelled job to stop running.
        for (var i = 0; i < 100 && result.IsRunning; i++)
            await Task.Delay(100);

        // A cancelled job still ends in Completed, with aborted set. Fewer than four scanned
        // references shows it stopped early.
        var status = JsonDocument.Parse(await _site.Client.GetStringAsync(migration + "GetMigrationStatus")).RootElement;
        Assert.True(status.GetProperty("aborted").GetBoolean());
        Assert.Equal("Completed", status.GetProperty("migrationPhase").GetString());
        Assert.True(result.ScannedContentReferences.Count < 4);
    }

    [Fact]
    public async Task Pages_render_the_ImageVault_property_while_the_setting_says_so()
    {
        // With UseImageVaultToRenderImages set to true, the start page renders the ImageVault
        // property's text.
        Assert.Contains("ImageVault media 1", await _site.Client.GetStringAsync("/"));
    }
}
