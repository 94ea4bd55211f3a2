/*
 * Stand-in for the Optimizely CMS 12 content repository and the services built on it (EPiServer,
 * EPiServer.DataAbstraction, EPiServer.Core.Internal, the DAM integration), which no registry
 * serves. Items live in memory, seeded at start from a JSON file whose path the setting
 * Cms:ContentFile gives; media binaries are read from files beside it. Every item has a master
 * language branch and may have more; a branch other than the master shares the master's values of
 * properties that are not language specific. References between items are found by scanning
 * their values: content references, content area items, reference lists, blocks and permanent
 * links (~/link/{guid}.aspx) in XHTML.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Core;
using EPiServer.Core.Html.StringParsing;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Blobs;
using EPiServer.Security;
using EPiServer.Web;

namespace EPiServer
{
    public interface IContentLoader
    {
        T Get<T>(ContentReference contentLink) where T : IContentData;
        T Get<T>(ContentReference contentLink, CultureInfo language) where T : IContentData;
        bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData;
        bool TryGet<T>(ContentReference contentLink, CultureInfo language, out T content) where T : IContentData;
        IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData;
        IEnumerable<ContentReference> GetDescendents(ContentReference contentLink);
        IEnumerable<IContent> GetAncestors(ContentReference contentLink);
    }

    public interface IContentRepository : IContentLoader
    {
        T GetDefault<T>(ContentReference parentLink) where T : IContentData;
        T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContentData;
        ContentReference Save(IContent content, SaveAction action, AccessLevel access);
        ContentReference Save(IContent content, AccessLevel access);
        void Delete(ContentReference contentLink, bool forceDelete, AccessLevel access);
        IEnumerable<T> GetLanguageBranches<T>(ContentReference contentLink) where T : IContentData;
        IEnumerable<ReferenceInformation> GetReferencesToContent(ContentReference contentLink, bool includeDecendents);
    }
}

namespace EPiServer.DataAccess
{
    [Flags]
    public enum SaveAction
    {
        None = 0,
        Save = 1,
        CheckIn = 2,
        Publish = 4,
        ForceNewVersion = 128,
        ForceCurrentVersion = 256,
        SkipValidation = 512
    }
}

namespace EPiServer.Security
{
    [Flags]
    public enum AccessLevel
    {
        NoAccess = 0,
        Read = 1,
        Create = 2,
        Edit = 4,
        Delete = 8,
        Publish = 16,
        Administer = 32,
        FullAccess = 63
    }
}

namespace EPiServer.Framework.Blobs
{
    /// <summary>
    /// A binary kept in memory.
    /// </summary>
    public class Blob
    {
        private byte[] _bytes = Array.Empty<byte>();

        public Blob(Uri id, byte[] bytes = null)
        {
            ID = id;
            _bytes = bytes ?? _bytes;
        }

        public Uri ID { get; }

        public Stream OpenRead() => new MemoryStream(_bytes, false);

        public void Write(Stream stream)
        {
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            _bytes = copy.ToArray();
        }
    }

    public interface IBlobFactory
    {
        Blob CreateBlob(Uri container, string extension);
    }

    public class BlobFactory : IBlobFactory
    {
        public Blob CreateBlob(Uri container, string extension) => new(new Uri(container, Guid.NewGuid().ToString("N") + extension));
    }
}

namespace EPiServer.DataAbstraction
{
    public enum ReferenceType
    {
        PageLinkReference,
        ImageReference,
        ExternalReference,
        DynamicReference
    }

    public class SoftLink
    {
        public ContentReference OwnerContentLink { get; set; }
        public ContentReference ReferencedContentLink { get; set; }
        public ReferenceType SoftLinkType { get; set; }
    }

    public class ReferenceInformation
    {
        public ContentReference OwnerID { get; set; }
        public string OwnerLanguage { get; set; }
        public ContentReference ReferencedID { get; set; }
    }

    public class ContentUsage
    {
        public ContentReference ContentLink { get; set; }
        public string LanguageBranch { get; set; }
    }

    public interface IContentModelUsage
    {
        IList<ContentUsage> ListContentOfContentType(ContentType contentType);
    }

    public class ScheduledJob
    {
        public Guid ID { get; set; }
        public string TypeName { get; set; }
    }

    public interface IScheduledJobRepository
    {
        IEnumerable<ScheduledJob> List();
    }

    /// <summary>
    /// This host runs no scheduled jobs.
    /// </summary>
    public class ScheduledJobRepository : IScheduledJobRepository
    {
        public IEnumerable<ScheduledJob> List() => Array.Empty<ScheduledJob>();
    }
}

namespace EPiServer.Cms.WelcomeIntegration.Core
{
    public enum DAMAssetType
    {
        Image,
        Video,
        Document
    }

    public class DAMMetadata
    {
        public DAMMetadata(string title, DAMAssetType assetType)
        {
            Title = title;
            AssetType = assetType;
        }

        public string Title { get; }
        public DAMAssetType AssetType { get; }
    }

    /// <summary>
    /// Maps a DAM asset URL to the CMS item that stands for it.
    /// </summary>
    public interface IDAMAssetIdentityResolver
    {
        IContent Get(Uri assetUrl, string metadata, bool createIfNotExists);
    }
}

namespace EPiServer.Core.Internal
{
    using EPiServer.Web;

    public class ContentSoftLinkIndexer
    {
        private readonly ContentStore _store;

        public ContentSoftLinkIndexer(ContentStore store) => _store = store;

        /// <summary>
        /// One link per reference held in the item's values; links to pages are PageReferences.
        /// </summary>
        public IEnumerable<SoftLink> GetLinks(IContent content) =>
            _store.ReferencesIn(content)
                .Select(x => new SoftLink { OwnerContentLink = content.ContentLink, ReferencedContentLink = x.Link, SoftLinkType = x.Type })
                .ToList();
    }
}

namespace EPiServer.Web
{
    using EPiServer.Data.Entity;

    /// <summary>
    /// The content of this process. Reads hand out copies, so a caller's edits reach the store only
    /// through Save.
    /// </summary>
    public class ContentStore : IContentRepository, IContentModelUsage, IDAMAssetIdentityResolver
    {
        public const string DamProvider = "dam";
        private static readonly Regex PermanentLink = new("/link/([0-9a-fA-F]{32})\\.aspx");
        private readonly object _lock = new();
        private readonly Dictionary<int, Item> _items = new();
        private readonly IUrlSegmentCreator _urlSegmentCreator;
        private readonly CultureInfo _masterLanguage;
        private int _lastId = 100;

        private class Item
        {
            public CultureInfo MasterLanguage;
            public readonly Dictionary<string, ContentBase> Branches = new();
            public ContentBase Master => Branches[MasterLanguage.Name];
        }

        public ContentStore(IUrlSegmentCreator urlSegmentCreator, string masterLanguage, string contentFile)
        {
            _urlSegmentCreator = urlSegmentCreator;
            _masterLanguage = CultureInfo.GetCultureInfo(masterLanguage ?? "en");
            Store(new PageData { Name = "Root", RouteSegment = "" }, ContentReference.RootPage, ContentReference.EmptyReference);
            Store(new PageData { Name = "Recycle Bin", RouteSegment = "recycle-bin" }, ContentReference.WasteBasket, ContentReference.RootPage);
            Store(new ContentFolder { Name = "For All Sites", RouteSegment = "globalassets" }, ContentReference.GlobalBlockFolder, ContentReference.RootPage);
            if (!string.IsNullOrEmpty(contentFile))
                Seed(contentFile);
        }

        private void Store(ContentBase content, ContentReference link, ContentReference parent)
        {
            content.ContentLink = link;
            content.ParentLink = parent;
            content.ContentGuid = Guid.NewGuid();
            content.Language = content.MasterLanguage = _masterLanguage;
            content.Status = VersionStatus.Published;
            _items[link.ID] = new Item { MasterLanguage = _masterLanguage, Branches = { [_masterLanguage.Name] = content } };
        }

        private static T Copy<T>(ContentBase content) => (T)(object)(ContentBase)content.CreateWritableClone();

        private Item Find(ContentReference link)
        {
            lock (_lock)
                return link != null && _items.TryGetValue(link.ID, out var item) && item.Master.ContentLink.ProviderName == link.ProviderName ? item : null;
        }

        /// <summary>
        /// A branch other than the master takes the master's values of shared properties.
        /// </summary>
        private ContentBase Branch(Item item, string language)
        {
            lock (_lock)
            {
                if (!item.Branches.TryGetValue(language ?? item.MasterLanguage.Name, out var branch))
                    return null;
                var copy = Copy<ContentBase>(branch);
                if (branch != item.Master)
                {
                    var definitions = ContentTypeRegistry.For(branch.GetType()).PropertyDefinitions;
                    foreach (var definition in definitions.Where(x => !x.LanguageSpecific))
                        copy.Property[definition.Name].Value = item.Master.Property[definition.Name].Copy().Value;
                }
                return copy;
            }
        }

        public T Get<T>(ContentReference contentLink) where T : IContentData => Get<T>(contentLink, null);

        /// <summary>
        /// Both an item or branch that is not found and one that is not of type T end in a
        /// KeyNotFoundException here, while Optimizely's repository throws ContentNotFoundException
        /// for missing content and TypeMismatchException when the item is not of the requested
        /// type.
        /// </summary>
        public T Get<T>(ContentReference contentLink, CultureInfo language) where T : IContentData =>
            TryGet(contentLink, language, out T content) ? content : throw new KeyNotFoundException($"Content {contentLink} ({language?.Name ?? "master"}) of type {typeof(T).Name} not found");

        public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData => TryGet(contentLink, null, out content);

        public bool TryGet<T>(ContentReference contentLink, CultureInfo language, out T content) where T : IContentData
        {
            var item = Find(contentLink);
            var branch = item == null ? null : Branch(item, language?.Name);
            content = branch is T typed ? typed : default;
            return branch is T;
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData
        {
            lock (_lock)
                return _items.Values.Where(x => x.Master.ParentLink.Equals(contentLink, true)).Select(x => Branch(x, null)).OfType<T>().ToList();
        }

        public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink)
        {
            var result = new List<ContentReference>();
            foreach (var child in GetChildren<IContent>(contentLink))
            {
                result.Add(child.ContentLink);
                result.AddRange(GetDescendents(child.ContentLink));
            }
            return result;
        }

        /// <summary>
        /// From the parent up to the root.
        /// </summary>
        public IEnumerable<IContent> GetAncestors(ContentReference contentLink)
        {
            var result = new List<IContent>();
            for (var item = Find(contentLink); item != null && (item = Find(item.Master.ParentLink)) != null;)
                result.Add(Branch(item, null));
            return result;
        }

        public T GetDefault<T>(ContentReference parentLink) where T : IContentData => GetDefault<T>(parentLink, ContentTypeRegistry.For(typeof(T)).ID);

        public T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContentData
        {
            var contentType = ContentTypeRegistry.All.First(x => x.ID == contentTypeID);
            var content = (ContentBase)Activator.CreateInstance(contentType.ModelType);
            content.ParentLink = parentLink;
            content.Language = content.MasterLanguage = _masterLanguage;
            if (content is MediaData media)
                media.BinaryDataContainer = new Uri($"blob://default/{Guid.NewGuid():N}/");
            return (T)(object)content;
        }

        public ContentReference Save(IContent content, AccessLevel access) => Save(content, SaveAction.Save, access);

        /// <summary>
        /// A new item gets an id, a Guid and a route segment, which are also set on the given
        /// instance. Publish makes the saved branch published; other actions keep its status.
        /// </summary>
        public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
        {
            // The access argument is ignored and no validation runs, so SkipValidation changes
            // nothing here; Optimizely checks the current user's rights for any level other than
            // NoAccess and throws when a validator reports an error.
            var saved = (ContentBase)content;
            lock (_lock)
            {
                var item = Find(saved.ContentLink);
                if (item == null)
                {
                    if (saved.ContentLink.ID != 0)
                        throw new KeyNotFoundException($"Content {saved.ContentLink} does not exist");
                    var id = ++_lastId;
                    saved.ContentLink = saved is PageData ? new PageReference(id) : new ContentReference(id, 0, saved.ContentLink.ProviderName);
                    if (saved.ContentGuid == Guid.Empty)
                        saved.ContentGuid = Guid.NewGuid();
                    item = _items[id] = new Item { MasterLanguage = saved.Language };
                }
                saved.MasterLanguage = item.MasterLanguage;
                saved.RouteSegment ??= _urlSegmentCreator.Create(saved);
                // Only Publish changes the status, so CheckIn leaves a branch checked out here,
                // whereas in Optimizely it makes the saved version CheckedIn.
                if (action.HasFlag(SaveAction.Publish))
                    saved.Status = VersionStatus.Published;
                else if (saved.Status == VersionStatus.NotCreated)
                    saved.Status = VersionStatus.CheckedOut;
                // Each save overwrites the single stored copy of that language branch, with no
                // versions kept, so the returned link always has WorkID 0 and ForceNewVersion and
                // ForceCurrentVersion have no effect; Optimizely returns the link of the saved
                // version, WorkID included.
                item.Branches[saved.Language.Name] = Copy<ContentBase>(saved);
                return saved.ContentLink;
            }
        }

        /// <summary>
        /// The forceDelete and access arguments are ignored, so an item is removed with its
        /// descendants even when other content refers to it; Optimizely throws in that case unless
        /// forceDelete is true, and it checks access rights.
        /// </summary>
        public void Delete(ContentReference contentLink, bool forceDelete, AccessLevel access)
        {
            foreach (var descendant in GetDescendents(contentLink).Append(contentLink).ToList())
                lock (_lock)
                    _items.Remove(descendant.ID);
        }

        public IEnumerable<T> GetLanguageBranches<T>(ContentReference contentLink) where T : IContentData
        {
            var item = Find(contentLink);
            if (item == null)
                return Enumerable.Empty<T>();
            lock (_lock)
                return item.Branches.Keys.ToList().Select(x => Branch(item, x)).OfType<T>().ToList();
        }

        public IEnumerable<ReferenceInformation> GetReferencesToContent(ContentReference contentLink, bool includeDecendents)
        {
            var targets = new HashSet<int> { contentLink.ID };
            if (includeDecendents)
                targets.UnionWith(GetDescendents(contentLink).Select(x => x.ID));
            List<ContentBase> branches;
            lock (_lock)
                branches = _items.Values.SelectMany(x => x.Branches.Keys.Select(language => Branch(x, language))).ToList();
            return branches
                .SelectMany(owner => ReferencesIn(owner)
                    .Where(x => targets.Contains(x.Link.ID))
                    .Select(x => new ReferenceInformation { OwnerID = owner.ContentLink, OwnerLanguage = owner.Language.Name, ReferencedID = x.Link }))
                .GroupBy(x => (x.OwnerID.ID, x.OwnerLanguage))
                .Select(x => x.First())
                .ToList();
        }

        /// <summary>
        /// The references held in an item's values, blocks inside it included; an XHTML permanent
        /// link counts when its Guid belongs to an item.
        /// </summary>
        internal IEnumerable<(ContentReference Link, ReferenceType Type)> ReferencesIn(IContentData content)
        {
            foreach (var property in content.Property)
            {
                foreach (var value in property.Value is IEnumerable<object> list ? list : new[] { property.Value })
                {
                    switch (value)
                    {
                        case ContentReference reference when !ContentReference.IsNullOrEmpty(reference):
                            yield return (LinkOf(reference), ReferenceType.DynamicReference);
                            break;
                        case ContentArea area:
                            foreach (var areaItem in area.Items)
                            {
                                if (areaItem.InlineBlock != null)
                                    foreach (var inner in ReferencesIn(areaItem.InlineBlock))
                                        yield return inner;
                                else if (!ContentReference.IsNullOrEmpty(areaItem.ContentLink))
                                    yield return (LinkOf(areaItem.ContentLink), ReferenceType.DynamicReference);
                            }
                            break;
                        case BlockData block:
                            foreach (var inner in ReferencesIn(block))
                                yield return inner;
                            break;
                        case XhtmlString xhtml:
                            foreach (var url in xhtml.Fragments.OfType<UrlFragment>())
                            {
                                var match = PermanentLink.Match(url.Url);
                                var target = match.Success ? FindByGuid(Guid.ParseExact(match.Groups[1].Value, "N")) : null;
                                if (target != null)
                                    yield return (target.ContentLink, target is MediaData ? ReferenceType.ImageReference : ReferenceType.PageLinkReference);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The stored item's own link, so a page is referred to by a PageReference.
        /// </summary>
        private ContentReference LinkOf(ContentReference reference) => Find(reference)?.Master.ContentLink ?? reference.ToReferenceWithoutVersion();

        private ContentBase FindByGuid(Guid guid)
        {
            lock (_lock)
                return _items.Values.Select(x => x.Master).FirstOrDefault(x => x.ContentGuid == guid);
        }

        public IList<ContentUsage> ListContentOfContentType(ContentType contentType)
        {
            lock (_lock)
                return _items.Values.SelectMany(x => x.Branches.Values)
                    .Where(x => x.ContentTypeID == contentType.ID)
                    .Select(x => new ContentUsage { ContentLink = x.ContentLink, LanguageBranch = x.Language.Name })
                    .ToList();
        }

        /// <summary>
        /// A DAM asset becomes a media item of the external provider, outside the content tree,
        /// typed by the asset type (and the URL's extension where a media type claims it).
        /// </summary>
        public IContent Get(Uri assetUrl, string metadata, bool createIfNotExists)
        {
            lock (_lock)
            {
                var existing = _items.Values.Select(x => x.Master).OfType<MediaData>().FirstOrDefault(x => x.ExternalUrl == assetUrl.ToString());
                if (existing != null || !createIfNotExists)
                    return existing == null ? null : Copy<IContent>(existing);
                using var json = JsonDocument.Parse(metadata);
                var title = json.RootElement.GetProperty(nameof(DAMMetadata.Title)).GetString();
                var assetType = (DAMAssetType)json.RootElement.GetProperty(nameof(DAMMetadata.AssetType)).GetInt32();
                var wanted = assetType switch { DAMAssetType.Image => ContentTypeBase.Image, DAMAssetType.Video => ContentTypeBase.Video, _ => ContentTypeBase.Media };
                var extension = Path.GetExtension(assetUrl.AbsolutePath).TrimStart('.');
                var contentType = ContentTypeRegistry.All.Where(x => x.Base == wanted && x.ModelType.Assembly != typeof(ContentStore).Assembly)
                                      .OrderBy(x => x.SupportedMediaExtensions?.Contains(extension, StringComparer.OrdinalIgnoreCase) == true ? 0 : 1)
                                      .FirstOrDefault()
                                  ?? throw new MissingConfigurationException($"No media type of base {wanted.Name} is registered");
                var asset = (MediaData)Activator.CreateInstance(contentType.ModelType);
                asset.Name = title;
                asset.ExternalUrl = assetUrl.ToString();
                asset.ContentLink = new ContentReference(0, 0, DamProvider);
                asset.Language = _masterLanguage;
                Save(asset, SaveAction.Publish, AccessLevel.NoAccess);
                return Copy<IContent>(asset);
            }
        }

        /// <summary>
        /// Reads the seed file: { "Content": [ { "Id", "Parent", "Type", "Name", "Language",
        /// "RouteSegment", "Guid", "File", "Properties": {...}, "Languages": { "sv": { "Name", "Properties" } } } ] }.
        /// Items come in parent-first order; "File" is a media binary beside the seed file.
        /// </summary>
        private void Seed(string contentFile)
        {
            using var json = JsonDocument.Parse(File.ReadAllText(contentFile));
            foreach (var element in json.RootElement.GetProperty("Content").EnumerateArray())
            {
                var id = element.GetProperty("Id").GetInt32();
                var content = CreateContent(element);
                content.Name = element.GetProperty("Name").GetString();
                content.RouteSegment = element.TryGetProperty("RouteSegment", out var segment) ? segment.GetString() : _urlSegmentCreator.Create(content);
                var parent = ContentReference.Parse(element.GetProperty("Parent").GetString());
                var link = content is PageData ? new PageReference(id) : new ContentReference(id);
                Store(content, link, parent);
                if (element.TryGetProperty("Guid", out var guid))
                    content.ContentGuid = guid.GetGuid();
                if (element.TryGetProperty("Language", out var language))
                {
                    var item = _items[id];
                    item.Branches.Clear();
                    content.Language = content.MasterLanguage = item.MasterLanguage = CultureInfo.GetCultureInfo(language.GetString());
                    item.Branches[content.Language.Name] = content;
                }
                if (content is MediaData media && element.TryGetProperty("File", out var file))
                {
                    media.BinaryDataContainer = new Uri($"blob://default/{content.ContentGuid:N}/");
                    media.BinaryData = new Blob(new Uri(media.BinaryDataContainer, file.GetString()), File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(contentFile)!, file.GetString()!)));
                }
                if (element.TryGetProperty("Languages", out var languages))
                {
                    foreach (var branchElement in languages.EnumerateObject())
                    {
                        var branch = Copy<ContentBase>(content);
                        branch.Language = CultureInfo.GetCultureInfo(branchElement.Name);
                        branch.Name = branchElement.Value.TryGetProperty("Name", out var name) ? name.GetString() : content.Name;
                        Fill(branch, branchElement.Value);
                        _items[id].Branches[branch.Language.Name] = branch;
                    }
                }
                _lastId = Math.Max(_lastId, id);
            }
        }

        private static ContentBase CreateContent(JsonElement element)
        {
            var typeName = element.GetProperty("Type").GetString();
            var contentType = ContentTypeRegistry.ByName(typeName) ?? throw new MissingConfigurationException($"Unknown content type '{typeName}' in the seed file");
            var content = (ContentBase)Activator.CreateInstance(contentType.ModelType);
            Fill(content, element);
            return content;
        }

        private static void Fill(ContentData content, JsonElement element)
        {
            if (!element.TryGetProperty("Properties", out var properties))
                return;
            foreach (var value in properties.EnumerateObject())
            {
                var modelProperty = content.Property[value.Name] == null ? null : content.GetType().GetProperty(value.Name);
                content.Property[value.Name].Value = ReadValue(value.Value, modelProperty?.PropertyType ?? throw new MissingConfigurationException($"{content.GetType().Name} has no property {value.Name}"));
            }
        }

        /// <summary>
        /// References are written "5", XHTML as a string, a content area as items {"ContentLink"}
        /// or {"InlineBlock": {"Type", "Properties"}}, a block as {"Properties"}; anything else is
        /// plain JSON of the value's type.
        /// </summary>
        private static object ReadValue(JsonElement json, Type type)
        {
            if (json.ValueKind == JsonValueKind.Null)
                return null;
            if (type == typeof(ContentReference))
                return ContentReference.Parse(json.GetString());
            if (type == typeof(XhtmlString))
                return new XhtmlString(json.GetString());
            if (type == typeof(ContentArea))
            {
                var area = new ContentArea();
                foreach (var areaItem in json.EnumerateArray())
                    area.Items.Add(areaItem.TryGetProperty("InlineBlock", out var inline)
                        ? new ContentAreaItem { InlineBlock = (BlockData)CreateContent(inline) }
                        : new ContentAreaItem { ContentLink = ContentReference.Parse(areaItem.GetProperty("ContentLink").GetString()) });
                return area;
            }
            if (typeof(BlockData).IsAssignableFrom(type))
            {
                var block = (BlockData)Activator.CreateInstance(type);
                Fill(block, json);
                return block;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type.GetGenericArguments()));
                foreach (var itemJson in json.EnumerateArray())
                    list.Add(ReadValue(itemJson, type.GetGenericArguments()[0]));
                return list;
            }
            return json.Deserialize(type);
        }
    }
}
