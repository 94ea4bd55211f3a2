/*
 * Stand-in for the Optimizely CMS 12 content model (EPiServer.Core and EPiServer.Data.Entity),
 * which no registry serves. Every stored item derives from ContentBase: it carries its identity,
 * language and publish status as plain fields, and its typed values in the Property collection
 * built from the model class's public properties. Site models read and write their values through
 * GetPropertyValue/SetPropertyValue. CreateWritableClone is a deep copy, so a clone can be edited
 * without touching the stored item.
 */
using System.Globalization;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Blobs;

namespace EPiServer.Data.Entity
{
    public interface IReadOnly
    {
        object CreateWritableClone();
    }
}

namespace EPiServer.Core
{
    public interface IContentData
    {
        PropertyDataCollection Property { get; }
    }

    public interface IContent : IContentData
    {
        string Name { get; set; }
        ContentReference ContentLink { get; set; }
        ContentReference ParentLink { get; set; }
        Guid ContentGuid { get; set; }
        int ContentTypeID { get; set; }
        bool IsDeleted { get; set; }
    }

    public interface ILocalizable
    {
        CultureInfo Language { get; set; }
        CultureInfo MasterLanguage { get; set; }
    }

    public enum VersionStatus
    {
        NotCreated = 0,
        Rejected = 1,
        CheckedOut = 2,
        CheckedIn = 3,
        Published = 4,
        PreviouslyPublished = 5,
        DelayedPublish = 6,
        AwaitingApproval = 7
    }

    public interface IVersionable
    {
        VersionStatus Status { get; set; }
        DateTime? StopPublish { get; set; }
    }

    public interface IChangeTrackable
    {
        bool SetChangedOnPublish { get; set; }
    }

    public interface IContentMedia : IContent
    {
        Blob BinaryData { get; set; }
        Uri BinaryDataContainer { get; }
    }

    /// <summary>
    /// Holds the Property collection; the model's public properties each get one PropertyData, in
    /// the order the content type lists them.
    /// </summary>
    public abstract class ContentData : IContentData, IReadOnly
    {
        protected ContentData()
        {
            Property = new PropertyDataCollection();
            foreach (var definition in ContentTypeRegistry.For(GetType()).PropertyDefinitions)
                Property.Add(PropertyDataFactory.Create(definition));
        }

        public PropertyDataCollection Property { get; private set; }

        public virtual object CreateWritableClone()
        {
            var clone = (ContentData)MemberwiseClone();
            clone.Property = new PropertyDataCollection();
            foreach (var property in Property)
                clone.Property.Add(property.Copy());
            return clone;
        }
    }

    /// <summary>
    /// The identity, language and status that the CMS keeps for every item it stores.
    /// </summary>
    public abstract class ContentBase : ContentData, IContent, ILocalizable, IVersionable, IChangeTrackable
    {
        protected ContentBase()
        {
            ContentTypeID = ContentTypeRegistry.For(GetType()).ID;
        }

        public string Name { get; set; }
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
        public ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;
        public Guid ContentGuid { get; set; }
        public int ContentTypeID { get; set; }
        public bool IsDeleted { get; set; }
        public string RouteSegment { get; set; }
        public CultureInfo Language { get; set; } = CultureInfo.InvariantCulture;
        public CultureInfo MasterLanguage { get; set; } = CultureInfo.InvariantCulture;
        public VersionStatus Status { get; set; }
        public DateTime? StopPublish { get; set; }
        public bool SetChangedOnPublish { get; set; }
    }

    public class PageData : ContentBase
    {
    }

    /// <summary>
    /// A block is content too: shared blocks are stored items, while blocks inside a content area or
    /// a property keep an empty ContentLink.
    /// </summary>
    public class BlockData : ContentBase
    {
    }

    public class ContentFolder : ContentBase
    {
    }

    public class ContentAssetFolder : ContentFolder
    {
    }

    public class MediaData : ContentBase, IContentMedia
    {
        public Blob BinaryData { get; set; }
        public Uri BinaryDataContainer { get; set; }
        /// <summary>
        /// Set for an asset that lives in a DAM: the URL the CMS serves for it instead of a blob.
        /// </summary>
        public string ExternalUrl { get; set; }
    }

    public class ImageData : MediaData
    {
    }

    public class VideoData : MediaData
    {
    }

    public static class ContentDataExtensions
    {
        /// <summary>
        /// A missing property or a value of another type gives default.
        /// </summary>
        public static T GetPropertyValue<T>(this IContentData content, string propertyName) =>
            content.Property.Get(propertyName)?.Value is T value ? value : default;

        public static void SetPropertyValue(this IContentData content, string propertyName, object value)
        {
            var property = content.Property.Get(propertyName) ?? throw new ArgumentException($"Property '{propertyName}' does not exist", nameof(propertyName));
            property.Value = value;
        }
    }

    public class LanguageSelector
    {
        private LanguageSelector(string languageBranch) => LanguageBranch = languageBranch;

        /// <summary>
        /// Null stands for "the item's master language".
        /// </summary>
        public string LanguageBranch { get; }

        public static LanguageSelector MasterLanguage() => new(null);
    }

    public class MissingConfigurationException : Exception
    {
        public MissingConfigurationException(string message) : base(message) { }
    }

    public class ContentLock
    {
    }

    public interface IContentLockEvaluator
    {
        ContentLock IsLocked(ContentReference contentLink);
    }
}

namespace EPiServer.Cms.Shell
{
    using EPiServer.Core;

    public static class ContentLanguageExtensions
    {
        public static string LanguageBranch(this IContent content) => (content as ILocalizable)?.Language?.Name;

        /// <summary>
        /// Content that is not localizable has only one branch, which is then the master.
        /// </summary>
        public static bool IsMasterLanguageBranch(this IContent content) =>
            content is not ILocalizable localizable || Equals(localizable.Language, localizable.MasterLanguage);
    }
}

namespace EPiServer.Cms.Shell.UI.Rest.Models.Internal
{
    /// <summary>
    /// The version statuses plus the ones the edit UI derives, such as Expired.
    /// </summary>
    public enum ExtendedVersionStatus
    {
        NotCreated = 0,
        Rejected = 1,
        CheckedOut = 2,
        CheckedIn = 3,
        Published = 4,
        PreviouslyPublished = 5,
        DelayedPublish = 6,
        AwaitingApproval = 7,
        Expired = 8
    }
}
