/*
 * The parts' CMS-side services on the CMS stand-in with the example's content: usage counts,
 * the target tree, asset saving, the items to scan and block dependencies.
 */
using System.Globalization;
using System.Text.Json;
using Dorvatix.Common;
using Dorvatix.Example;
using Dorvatix.ImageVaultMigration;
using Dorvatix.ImageVaultMigration.Controllers;
using Dorvatix.ImageVaultMigration.Service;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.Web;
using ImageVault.Common.Data;
using Microsoft.Extensions.Options;
using Xunit;

namespace Dorvatix.Tests;

/// <summary>
/// xUnit builds one ExampleSite for this class, so the tests share its seeded content and any
/// changes they make to it.
/// </summary>
public class CmsTests : IClassFixture<ExampleSite>
{
    /// <summary>
    /// Ids from the example's seed content, named after the role each one plays in these tests.
    /// </summary>
    private static readonly ContentReference Home = new(5), About = new(6), MediaFolder = new(30), Logo = new(31);
    private readonly ExampleSite _site;

    public CmsTests(ExampleSite site) => _site = site;

    [Fact]
    public async Task LoadInfo_counts_used_and_unused_media_of_a_folder_tree_and_rejects_other_content()
    {
        // Goes through the add-on's LoadInfo endpoint over HTTP, so the route and the camel-cased
        // JSON names are tested together with the counts.
        async Task<JsonElement> Load(string link) =>
            JsonDocument.Parse(await _site.Client.GetStringAsync("/EPiServer/Dorvatix.CmpMigration/CmpMigration/LoadInfo?selectedContent=" + link)).RootElement;

        var folder = (await Load("30")).GetProperty("node");
        Assert.Equal((4, 2, 1), (folder.GetProperty("totalNumberOfAssets").GetInt32(), folder.GetProperty("numberOfUsedAssets").GetInt32(), folder.GetProperty("numberOfUnusedAssets").GetInt32()));
        // Subfolders are folded into a single child node named after how many there are, and that
        // node carries its own asset totals.
        var subfolders = folder.GetProperty("children")[0];
        Assert.Equal(("1 subfolders", 1, 1), (subfolders.GetProperty("name").GetString(), subfolders.GetProperty("totalNumberOfAssets").GetInt32(), subfolders.GetProperty("numberOfUnusedAssets").GetInt32()));

        var loader = _site.Get<MigrationInfoLoader>();
        // Logo is an asset rather than a folder, and its node counts its one use.
        Assert.Equal((true, 1), (loader.Load(Logo).IsAsset, loader.Load(Logo).Node.NumberOfUsedAssets));
        Assert.Equal(0, loader.Load(new ContentReference(32)).Node.NumberOfUsedAssets);
        // A page is refused with a message that names its content type.
        Assert.Equal("Content cannot be of type StandardPage. It has to be folder of asset.", loader.Load(Home).Message);
        // An id with no content behind it is reported as an error and has no node.
        Assert.True(loader.Load(new ContentReference(999)).IsError);
        Assert.Null(loader.Load(new ContentReference(999)).Node);

        // Top > Middle (a.png) > Bottom (b.png), in a store of its own: each asset counts once.
        var store = new ContentStore(new UrlSegmentCreator(), "en", null);
        // Publishes into the private store, so this tree stays out of the example's content and
        // its usage counts.
        ContentReference Add<T>(ContentReference parent, string name) where T : IContent
        {
            var item = store.GetDefault<T>(parent);
            item.Name = name;
            return store.Save(item, SaveAction.Publish, AccessLevel.NoAccess);
        }
        var top = Add<ContentFolder>(ContentReference.GlobalBlockFolder, "Top");
        var middle = Add<ContentFolder>(top, "Middle");
        Add<ImageFile>(middle, "a.png");
        Add<ImageFile>(Add<ContentFolder>(middle, "Bottom"), "b.png");
        // Top's only child node folds Middle and Bottom into "2 subfolders", which holds a.png and
        // b.png once each, and both are unused because nothing in the private store refers to
        // them.
        var nested = Assert.Single(new MigrationInfoLoader(store, null).Load(top).Node.Children);
        Assert.Equal(("2 subfolders", 2, 2), (nested.Name, nested.TotalNumberOfAssets, nested.NumberOfUnusedAssets));
    }

    [Fact]
    public async Task Target_tree_lists_folders_or_all_content_without_media_and_waste_basket_and_marks_the_start_page()
    {
        var service = _site.Get<MigrationServiceCms>();

        // With false, only folders are listed, and they come in this order. Archive is the one
        // child of Media.
        var folders = service.GetTreeNodes(TargetType.CMS, null, false).ToList();
        Assert.Equal(new[] { "Media", "Migrated from ImageVault", "Shared blocks" }, folders.Select(x => x.Label));
        Assert.Equal(new[] { "Archive" }, folders[0].Children.Select(x => x.Label));

        // With true, all content is listed under the two roots, and pages are included.
        var all = service.GetTreeNodes(TargetType.CMS, null, true).ToList();
        Assert.Equal(new[] { "For All Sites", "Home" }, all.Select(x => x.Label));
        Assert.Equal(TreeNodeType.StartPage, all[1].TreeNodeType);
        Assert.Equal(TreeNodeType.Page, all[1].Children.Single().TreeNodeType);
        // The children of For All Sites are sorted before the comparison, so their order is not
        // part of the assertion.
        Assert.Equal(new[] { "Media", "Migrated from ImageVault", "Shared blocks" }, all[0].Children.Select(x => x.Label).Order());
        Assert.Single(all[0].Children[0].Children);

        var target = "/EPiServer/Dorvatix.ImageVaultMigration/Target/";
        // The endpoint writes TreeNodeType by its name, so StartPage arrives as a string.
        Assert.Equal(TreeNodeType.StartPage.ToString(), JsonDocument.Parse(await _site.Client.GetStringAsync(target + "GetTreeNodes?targetType=CMS&noFiltering=true")).RootElement[1].GetProperty("treeNodeType").GetString());
        Assert.Equal(MigrationServiceCms.GetRequiredMetadataFields(), JsonSerializer.Deserialize<string[]>(await _site.Client.GetStringAsync(target + "GetRequiredMetadataFields?targetType=CMS")));
        (await _site.Client.GetAsync(target + "EnsureMetadataFields?targetType=CMS")).EnsureSuccessStatusCode();
    }

    [Fact]
    public void MigrateItem_matches_by_name_saves_known_metadata_only_and_records_a_failed_download()
    {
        var service = _site.Get<MigrationServiceCms>();
        var repository = _site.Get<IContentRepository>();
        var lake = _site.Get<IImageVaultSdkWrapper>().GetMedia(2);

        var matched = new ImageVaultMigrationResult { FileName = "LOGO.PNG" };
        // Matching by name finds Logo (31) in folder 30 despite the case difference, so nothing is
        // saved, 0 is returned and 31 is recorded as the new id.
        Assert.Equal(0, service.MigrateItem(TargetType.CMS, matched, lake, "30", matchAssetsByName: true));
        Assert.Equal((ImageVaultMigrationResultType.AlreadyMigrated, "31"), (matched.AssetMigrationResultType, matched.NewFileId));

        // IvVaultName is a property of the image model and is stored on it. NotOnTheModel is not a
        // property, and the save does not fail because of it.
        var saved = new ImageVaultMigrationResult { FileName = "lake.png", Metadata = new Dictionary<string, object> { ["IvVaultName"] = "Nature", ["NotOnTheModel"] = "x" } };
        Assert.True(service.MigrateItem(TargetType.CMS, saved, lake, "40", matchAssetsByName: true) > 0);
        var image = repository.Get<ImageFile>(ContentReference.Parse(saved.NewFileId));
        Assert.Equal(("lake.png", "Nature", "/globalassets/migrated-from-imagevault/lake.png"), (image.Name, image.IvVaultName, saved.NewFileLink));

        var failed = new ImageVaultMigrationResult { FileName = "missing.png" };
        // The download of media 99 fails, so MigrateItem returns 0 and records an Exception result
        // with a message instead of throwing.
        Assert.Equal(0, service.MigrateItem(TargetType.CMS, failed, new Media { Id = 99, Name = "missing.png", Url = "/imagevault/publishedmedia/99/missing.png" }, "40", false));
        Assert.Equal(ImageVaultMigrationResultType.Exception, failed.AssetMigrationResultType);
        Assert.StartsWith("Could not download media from ImageVault.", failed.ErrorMessage);
        // An extension that no media type handles makes SaveAsset throw
        // MissingConfigurationException.
        Assert.Throws<MissingConfigurationException>(() => service.SaveAsset(new ContentReference(40), "notes.unknown", new byte[] { 1 }));

        var options = _site.Get<IOptions<MigrationOptions>>().Value;
        Assert.Equal(SaveAction.Publish, service.DefaultSaveAction);
        // DefaultSaveAction follows the live options object, so changing SkipValidation adds the
        // flag. The value is set back because the site is shared with the other tests.
        options.SkipValidation = true;
        Assert.Equal(SaveAction.Publish | SaveAction.SkipValidation, service.DefaultSaveAction);
        options.SkipValidation = false;
    }

    [Fact]
    public void Scanner_collects_pages_then_blocks_in_folders_and_dependencies_include_the_master_branch()
    {
        var scanner = _site.Get<CmsItemsScanner>();
        // With null and true, the pages Home and About come first and content 20 follows. Starting
        // from Home gives only its page branch.
        Assert.Equal(new[] { Home, About, new ContentReference(20) }, scanner.GetItemsToScan(null, true));
        Assert.Equal(new[] { Home, About }, scanner.GetItemsToScan(Home, true));
        Assert.Equal(new[] { About }, scanner.GetItemsToScan(About, false));
        // RootPage with false gives no items to scan.
        Assert.Empty(scanner.GetItemsToScan(ContentReference.RootPage, false));

        var repository = _site.Get<IContentRepository>();
        var resolver = _site.Get<DependenciesResolver>();
        var swedish = repository.Get<StandardPage>(Home, CultureInfo.GetCultureInfo("sv"));
        // Content 20 is expected among the dependencies even when the Swedish branch of Home is
        // loaded, so dependencies from the master branch are included.
        Assert.Equal(new[] { new ContentReference(20) }, resolver.GetLanguageAgnosticBlockDependencies(swedish));
        Assert.Equal(new[] { Logo }, resolver.GetLanguageAgnosticBlockDependencies(repository.Get<StandardPage>(About)));
        Assert.Empty(resolver.GetLanguageAgnosticBlockDependencies(repository.Get<IContent>(Logo)));
    }
}
