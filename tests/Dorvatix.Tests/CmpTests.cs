/*
 * The CMP parts against the CMP stand-in server, started in-process on a free loopback port: 003's
 * uploader, folder manager and fields repository as its AddCmpMigration registers them, and 004's
 * folder manager and fields repository built as its controller builds them.
 */
using System.Text;
using System.Text.Json;
using Dorvatix.CmpMigration.Core;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Optimizely.Cmp.Client;
using Xunit;
using AddOnAsset = Dorvatix.CmpMigration.CmpIntegration.CmpAssetPostResultDto;
using AddOnFieldsRepository = Dorvatix.CmpMigration.CmpIntegration.FieldsRepository;
using AddOnFolderManager = Dorvatix.CmpMigration.CmpIntegration.FolderManager;

namespace Dorvatix.Tests;

/// <summary>
/// The content model builds its Property collection from public properties, so values must live
/// there for Import to read them.
/// </summary>
public class TestImage : ImageData
{
    public virtual string AltText { get => this.GetPropertyValue<string>(nameof(AltText)); set => this.SetPropertyValue(nameof(AltText), value); }
    public virtual string Description { get => this.GetPropertyValue<string>(nameof(Description)); set => this.SetPropertyValue(nameof(Description), value); }
    public virtual string Copyright { get => this.GetPropertyValue<string>(nameof(Copyright)); set => this.SetPropertyValue(nameof(Copyright), value); }
}

/// <summary>
/// Media with no Copyright property.
/// </summary>
public class TestFile : MediaData
{
    public virtual string Source { get => this.GetPropertyValue<string>(nameof(Source)); set => this.SetPropertyValue(nameof(Source), value); }
}

/// <summary>
/// xUnit builds this once for the CmpTests class and gives the same instance to every test in it,
/// so the CMP server, the content store and the service provider keep their state from one test to
/// the next.
/// </summary>
public class CmpServerFixture : IAsyncLifetime
{
    private WebApplication _server;

    /// <summary>
    /// The same store is registered below as IContentLoader, so the services resolved from Services
    /// see the CMS folders and images that the tests publish through Store.
    /// </summary>
    public ContentStore Store { get; } = new(new UrlSegmentCreator(), "en", null);
    public IServiceProvider Services { get; private set; }
    public ICmpClient Client { get; private set; }

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system choose a free port. The bound address is only known
        // after StartAsync, so the configuration is built from _server.Urls after the server has
        // started.
        _server = CmpServerApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await _server.StartAsync();
        // AddCmpClient reads Cmp:BaseUrl only when ICmpClient is first resolved and throws if the
        // value is blank. It trims any trailing slash and adds one, so the server URL can be given
        // as it is.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string> { ["Cmp:BaseUrl"] = _server.Urls.First() })
            .Build();
        // A single provider holds the store, the singleton ICmpClient and the migration services,
        // so the tests' direct calls through Client use the same client instance the provider
        // hands out.
        Services = new ServiceCollection()
            .AddSingleton<IContentLoader>(Store)
            .AddCmpClient(configuration)
            .AddCmpMigration()
            .BuildServiceProvider();
        Client = Services.GetRequiredService<ICmpClient>();
    }

    /// <summary>
    /// This stops the server once all tests of the class have finished.
    /// </summary>
    public async Task DisposeAsync() => await _server.DisposeAsync();
}

/// <summary>
/// The server is shared, so every test works below CMP folders of its own.
/// </summary>
public class CmpTests : IClassFixture<CmpServerFixture>
{
    private readonly CmpServerFixture _cmp;
    /// <summary>
    /// Every test works in freshly created folders, so whatever the uploader has cached per folder
    /// during an earlier test does not change the results of a later one.
    /// </summary>
    private readonly CmpUploader _uploader;
    private readonly FolderManager _folders;
    private readonly FieldsRepository _fields;

    public CmpTests(CmpServerFixture cmp)
    {
        _cmp = cmp;
        _uploader = cmp.Services.GetRequiredService<CmpUploader>();
        _folders = cmp.Services.GetRequiredService<FolderManager>();
        _fields = cmp.Services.GetRequiredService<FieldsRepository>();
    }

    /// <summary>
    /// Creates a CMP folder directly through the client, so the folder managers' cached listings do
    /// not know about it. A null name becomes a 32-hex-digit GUID, which keeps folders of different
    /// tests apart, and a null parent_folder_id creates a root folder. .Result blocks until the
    /// request completes.
    /// </summary>
    private string NewFolder(string name = null, string parentId = null) =>
        _cmp.Client.SendAsync<CmpFolderDto>("folders", HttpMethod.Post, new { name = name ?? Guid.NewGuid().ToString("N"), parent_folder_id = parentId }).Result.Id;

    /// <summary>
    /// Lists a folder's direct children straight from the server, which gives the folder-manager
    /// tests a reference that does not pass through any cache.
    /// </summary>
    private CmpFolderDto[] Children(string parentId) =>
        _cmp.Client.SendAsync<FoldersResponse>($"folders?parent_folder_id={parentId}", HttpMethod.Get).Result.Data;

    /// <summary>
    /// The uploaded bytes are just the UTF-8 file name. The upload result is then turned into an
    /// asset with the given title in the given folder, so the name, the title and the folder are
    /// all the lookups can go by.
    /// </summary>
    private static CmpAssetPostResultDto Add(CmpUploader uploader, string fileName, string title, string folderId) =>
        uploader.CreateAsset(uploader.Upload(new MemoryStream(Encoding.UTF8.GetBytes(fileName)), fileName), title, folderId);

    /// <summary>
    /// Publishes a CMS ContentFolder under parent in the fixture's shared store.
    /// AccessLevel.NoAccess means the save demands no access rights.
    /// </summary>
    private ContentFolder NewCmsFolder(ContentReference parent, string name)
    {
        var folder = _cmp.Store.GetDefault<ContentFolder>(parent);
        folder.Name = name;
        _cmp.Store.Save(folder, SaveAction.Publish, AccessLevel.NoAccess);
        return folder;
    }

    [Fact]
    public void Folder_listing_pages_past_100_and_is_cached_until_refreshed_while_CreateAsset_adds_to_it()
    {
        var folder = NewFolder();
        // A second uploader stands for changes made in CMP behind this one's back.
        var elsewhere = new CmpUploader(_cmp.Client);
        // 101 assets are one more than a page of 100, so listing all of them needs a second page.
        // ids keeps the assets in creation order, and the listing is expected to return them in
        // that order.
        var ids = Enumerable.Range(0, 101).Select(i => Add(elsewhere, $"p{i}.png", $"p{i}", folder).Id).ToList();

        Assert.Equal(ids, _uploader.GetAllAssetsInFolder(folder).Select(x => x.Id));

        // late is created through the other uploader after _uploader has listed the folder, so the
        // cached listing misses it until forceRefresh reads the folder from CMP again.
        var late = Add(elsewhere, "late.png", "late", folder);
        Assert.DoesNotContain(_uploader.GetAllAssetsInFolder(folder), x => x.Id == late.Id);
        Assert.Contains(_uploader.GetAllAssetsInFolder(folder, forceRefresh: true), x => x.Id == late.Id);

        // An asset created through _uploader itself is added to its cached listing without a
        // refresh: 101 assets plus late plus own makes 103, with own last.
        var own = Add(_uploader, "own.png", "own", folder);
        var cached = _uploader.GetAllAssetsInFolder(folder);
        Assert.Equal(103, cached.Count);
        Assert.Equal(own.Id, cached.Last().Id);

        // A folder not listed yet is fetched whole when an asset is created in it.
        var other = NewFolder();
        // earlier already exists before _uploader has ever listed other. Creating new there makes
        // _uploader fetch the whole folder, so TryFindAssetByName finds earlier even though
        // _uploader did not create it.
        var earlier = Add(elsewhere, "earlier.png", "earlier", other);
        Add(_uploader, "new.png", "new", other);
        Assert.Equal(earlier.Id, _uploader.TryFindAssetByName("earlier.png", other)?.Id);
    }

    [Fact]
    public void Assets_are_found_by_full_title_or_by_base_title_with_the_same_extension_ignoring_case()
    {
        var folder = NewFolder();
        var photo = Add(_uploader, "photo.jpg", "Photo.JPG", folder);
        var png = Add(_uploader, "banner.png", "Banner", folder);
        Add(_uploader, "banner.gif", "Banner", folder);

        // Photo.JPG matches photo.jpg despite the different case. The two assets titled Banner are
        // told apart by the extension of their file names, so BANNER.PNG matches only the png and
        // banner.jpg matches neither.
        Assert.Equal(photo.Id, Assert.Single(_uploader.TryFindAssetsByName("photo.jpg", folder)).Id);
        Assert.Equal(png.Id, Assert.Single(_uploader.TryFindAssetsByName("BANNER.PNG", folder)).Id);
        Assert.Empty(_uploader.TryFindAssetsByName("banner.jpg", folder));
    }

    [Fact]
    public void Asset_is_found_by_a_field_value_set_on_it_and_an_unknown_field_name_is_refused()
    {
        var name = "sku-" + Guid.NewGuid().ToString("N");
        // The GUID in the name keeps the field new on the shared server. AddText returns the field
        // id that TryFindAssetByField takes, while AddFieldToAsset keys its values by field name.
        var fieldId = _fields.AddText(name, "Stock keeping unit");
        var folder = NewFolder();
        var first = Add(_uploader, "a.png", "a", folder);
        var second = Add(_uploader, "b.png", "b", folder);
        _fields.AddFieldToAsset(first.Id, new Dictionary<string, object> { [name] = "A-1" });
        _fields.AddFieldToAsset(second.Id, new Dictionary<string, object> { [name] = "B-2" });

        // Only second carries B-2. A value that no asset in the folder holds gives null instead of
        // throwing.
        Assert.Equal(second.Id, _uploader.TryFindAssetByField(fieldId, new[] { "B-2" }, folder).Id);
        Assert.Null(_uploader.TryFindAssetByField(fieldId, new[] { "C-3" }, folder));

        // Refusing an unknown name throws InvalidOperationException, and the message is expected
        // to contain the name of the field this test added.
        var refused = Assert.Throws<InvalidOperationException>(() => _fields.AddFieldToAsset(first.Id, new Dictionary<string, object> { ["no-such-field"] = "x" }));
        Assert.Contains(name, refused.Message);
    }

    [Fact]
    public void EnsureFolder_reuses_or_replaces_a_folder_and_still_creates_one_when_the_old_is_not_empty()
    {
        var parent = NewFolder();
        // With true, the existing Media folder is reused, so the second call returns the same id.
        var first = _folders.EnsureFolder("Media", true, parent);
        Assert.Equal(first, _folders.EnsureFolder("Media", true, parent));

        // With false, the existing folder is replaced, so parent ends up with exactly one child,
        // the new folder.
        var second = _folders.EnsureFolder("Media", false, parent);
        Assert.Equal(new[] { second }, Children(parent).Select(x => x.Id));

        // The delete of a folder that holds an asset answers 403.
        Add(_uploader, "kept.png", "kept", second);
        // second now holds an asset, so it cannot be deleted. EnsureFolder still creates third
        // beside it instead of failing, and both folders remain in creation order.
        var third = _folders.EnsureFolder("Media", false, parent);
        Assert.Equal(new[] { second, third }, Children(parent).Select(x => x.Id));
    }

    [Fact]
    public void EnsureFoldersStructure_mirrors_the_cms_path_below_the_cmp_root_starting_after_the_cms_root_folder()
    {
        // A and B are placed below GlobalBlockFolder, so the image's CMS path runs from that root
        // folder through A to B.
        var a = NewCmsFolder(ContentReference.GlobalBlockFolder, "A");
        var b = NewCmsFolder(a.ContentLink, "B");
        var image = _cmp.Store.GetDefault<TestImage>(b.ContentLink);
        image.Name = "photo.png";
        _cmp.Store.Save(image, SaveAction.Publish, AccessLevel.NoAccess);

        var whole = NewFolder();
        // With null as the third argument, every CMS folder after the root folder is mirrored:
        // whole gets A, A gets B, and the returned id is B's.
        var leaf = _folders.EnsureFoldersStructure(image, whole, null);
        var cmpA = Assert.Single(Children(whole));
        var cmpB = Assert.Single(Children(cmpA.Id));
        Assert.Equal(("A", "B", leaf), (cmpA.Name, cmpB.Name, cmpB.Id));

        var cut = NewFolder();
        // Passing a as the third argument leaves a out, so only B is created below cut and its id
        // is returned.
        var cutLeaf = _folders.EnsureFoldersStructure(image, cut, a);
        var onlyB = Assert.Single(Children(cut));
        Assert.Equal(("B", cutLeaf), (onlyB.Name, onlyB.Id));
    }

    [Fact]
    public async Task AddOn_GetFolders_lists_root_and_child_folders_and_keeps_each_listing_for_the_instance()
    {
        var root = NewFolder();
        var child = NewFolder("Child", root);
        var folders = new AddOnFolderManager(_cmp.Client, _cmp.Store);

        // GetFolders(null) lists the root folders, so root is expected among the root folders that
        // other tests have created.
        Assert.Contains(await folders.GetFolders(null), x => x.Id == root);
        Assert.Equal(new[] { child }, (await folders.GetFolders(root)).Select(x => x.Id));

        // Later is created after root's listing was read. The same instance keeps answering with
        // that stored listing, which does not include Later.
        NewFolder("Later", root);
        Assert.Equal(new[] { child }, (await folders.GetFolders(root)).Select(x => x.Id));
    }

    [Fact]
    public async Task AddOn_EnsureFolder_reuses_a_new_root_folder_and_one_past_the_first_100_and_replaces_on_request()
    {
        var folders = new AddOnFolderManager(_cmp.Client, _cmp.Store);
        var rootName = Guid.NewGuid().ToString("N");
        // The root listing is read before rootName exists. The second EnsureFolder call has to
        // reuse the folder the first call created, even though that folder is missing from the
        // listing fetched earlier.
        await folders.GetFolders(null);
        var root = await folders.EnsureFolder(rootName, true);
        Assert.Equal(root, await folders.EnsureFolder(rootName, true));

        var parent = NewFolder();
        // 101 children are one more than a page of 100. f100, the 101st, can only be found if
        // EnsureFolder reads past the first page.
        var last = Enumerable.Range(0, 101).Select(i => NewFolder($"f{i}", parent)).ToList().Last();
        Assert.Equal(last, await folders.EnsureFolder("f100", true, parent));

        var small = NewFolder();
        var old = NewFolder("Media", small);
        // The old Media folder is empty, so replacing it succeeds and small ends up holding only
        // the new folder.
        var replaced = await folders.EnsureFolder("Media", false, small);
        Assert.NotEqual(old, replaced);
        Assert.Equal(new[] { replaced }, Children(small).Select(x => x.Id));
    }

    [Fact]
    public async Task Import_sends_mapped_fields_of_media_without_a_Copyright_property_and_a_failed_request_throws()
    {
        var name = "source-" + Guid.NewGuid().ToString("N");
        _fields.AddText(name, "Where it came from");
        var folder = NewFolder();
        var file = new TestFile { Source = "Archive" };
        var mapping = new Dictionary<string, string> { ["Source"] = name };
        // Expects the asset to have exactly one field with exactly one value, and returns that
        // value.
        string Stored(string assetId) => Assert.Single(Assert.Single(_fields.GetFieldsOfAsset(assetId).data).values);

        var core = Add(_uploader, "core.bin", "core", folder);
        _fields.Import(file, core, mapping);
        Assert.Equal("Archive", Stored(core.Id));

        var addOn = Add(_uploader, "addon.bin", "addon", folder);
        var repository = new AddOnFieldsRepository(_cmp.Client);
        // The add-on repository receives only the asset id, wrapped in its own DTO, and stores the
        // same value.
        await repository.Import(file, new AddOnAsset { Id = addOn.Id }, mapping);
        Assert.Equal("Archive", Stored(addOn.Id));

        // The PUT of the fields and the PATCH of an image answer 404 for an asset CMP does not have.
        var missing = new AddOnAsset { Id = "no-such-asset" };
        // The TestFile import fails on the fields request, and the TestImage import with AltText
        // mapped to alt_text fails on the image request, so both kinds of request end in
        // ApplicationException.
        await Assert.ThrowsAsync<ApplicationException>(() => repository.Import(file, missing, mapping));
        await Assert.ThrowsAsync<ApplicationException>(() => repository.Import(new TestImage { AltText = "A door" }, missing, new Dictionary<string, string> { ["AltText"] = "alt_text" }));
    }

    [Fact]
    public async Task AddOn_Import_sends_alt_text_and_description_to_the_image_and_other_mappings_as_fields()
    {
        // The field is created through the client with a fixed name, and the answer is read as a
        // raw JsonElement.
        await _cmp.Client.SendAsync<JsonElement>("fields", HttpMethod.Post, new { name = "copyright-field", type = "text", is_active = true });
        var folder = NewFolder();
        var asset = Add(_uploader, "door.png", "door", folder);
        var image = new TestImage { AltText = "A red door", Description = "The door of the old mill", Copyright = "Dorvatix" };
        var mapping = new Dictionary<string, string> { ["AltText"] = "alt_text", ["Description"] = "description", ["Copyright"] = "copyright-field" };

        await new AddOnFieldsRepository(_cmp.Client).Import(image, new AddOnAsset { Id = asset.Id }, mapping);

        // The folder is new and holds only this asset, so the first entry in its listing is this
        // asset.
        var stored = (await _cmp.Client.SendAsync<JsonElement>($"assets?folder_id={folder}", HttpMethod.Get)).GetProperty("data")[0];
        Assert.Equal(("A red door", "The door of the old mill"), (stored.GetProperty("alt_text").GetString(), stored.GetProperty("description").GetString()));
        // Finding exactly one field shows that the alt text and the description were not also
        // stored as fields.
        var field = Assert.Single((await _cmp.Client.SendAsync<JsonElement>($"assets/{asset.Id}/fields", HttpMethod.Get)).GetProperty("data").EnumerateArray());
        Assert.Equal("copyright-field", field.GetProperty("name").GetString());
        Assert.Equal("Dorvatix", Assert.Single(field.GetProperty("values").EnumerateArray()).GetString());
    }
}
