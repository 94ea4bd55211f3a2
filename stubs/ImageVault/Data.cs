/*
 * Stand-in for the data types of the ImageVault client SDK (vaults, media items, media, thumbnails,
 * formats, effects, the media item query and the media service contract), which no registry serves.
 * It holds only what the ImageVault migration add-on calls. The shapes travel as JSON between the
 * SDK stand-in and the ImageVault server stand-in, so formats and effects carry a type
 * discriminator.
 */
using System.Text.Json.Serialization;
using ImageVault.Common.Data;
using ImageVault.Common.Data.Effects;
using ImageVault.Common.Data.Query;

namespace ImageVault.Common.Data
{
    [JsonConverter(typeof(JsonStringEnumConverter<MediaItemState>))]
    public enum MediaItemState
    {
        Uploaded,
        New,
        Processed,
        Syncing,
        Deleted
    }

    [JsonConverter(typeof(JsonStringEnumConverter<ResizeMode>))]
    public enum ResizeMode
    {
        ScaleToFit,
        ScaleToFill
    }

    public class Vault
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Null unless the query asked for it with Include.
        /// </summary>
        public List<MetadataDefinition> MetadataDefinitions { get; set; }
    }

    public class MetadataDefinition
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The collections are null unless the query asked for them with Include, or, for a find,
    /// through its populate settings.
    /// </summary>
    public class MediaItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int VaultId { get; set; }
        public MediaItemState State { get; set; }
        public DateTime DateAdded { get; set; }
        public string AddedBy { get; set; }
        public List<Category> Categories { get; set; }
        public List<Agreement> Agreements { get; set; }
        public List<PublishingSource> PublishInformation { get; set; }
        public List<MetadataValue> Metadata { get; set; }
        public List<MediaConversion> MediaConversions { get; set; }
    }

    public class Category
    {
        public string Name { get; set; }
    }

    public class Agreement
    {
        public string Name { get; set; }
        public DateTime? ValidTo { get; set; }
    }

    public class PublishingSource
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public class MetadataValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Url is relative to the server's media stream service, in the form id/format/file name.
    /// </summary>
    public class MediaConversion
    {
        public string Url { get; set; }
    }

    /// <summary>
    /// Url is the published address, relative, of the form /imagevault/publishedmedia/id/file name.
    /// </summary>
    public class Media
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// Url is absolute, so a browser can load it straight from the server.
    /// </summary>
    public class Thumbnail
    {
        public int Id { get; set; }
        public string Url { get; set; }
    }

    [JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
    [JsonDerivedType(typeof(OriginalFormat), "Original")]
    [JsonDerivedType(typeof(ThumbnailFormat), "Thumbnail")]
    public abstract class MediaFormatBase
    {
    }

    public class OriginalFormat : MediaFormatBase
    {
    }

    public class ThumbnailFormat : MediaFormatBase
    {
        public List<Effect> Effects { get; set; } = new();
    }
}

namespace ImageVault.Common.Data.Effects
{
    /// <summary>
    /// An edit applied to an image where it is used. Effects are stored with content, so each
    /// concrete effect is registered here under a discriminator for JSON.
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
    [JsonDerivedType(typeof(CropEffect), "Crop")]
    public abstract class Effect
    {
    }

    public class CropEffect : Effect
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        // The migration names edited copies after this text, so every parameter has to be in it.
        public override string ToString()
        {
            return $"Crop(x={X}, y={Y}, width={Width}, height={Height})";
        }
    }
}

namespace ImageVault.Common.Data.Query
{
    /// <summary>
    /// Empty filter lists mean no restriction.
    /// </summary>
    public class MediaItemQuery
    {
        public MediaItemFilter Filter { get; set; } = new();
        public MediaItemPopulate Populate { get; set; } = new();
    }

    public class MediaItemFilter
    {
        public List<int> Id { get; set; } = new();
        public List<int> VaultId { get; set; } = new();
    }

    /// <summary>
    /// Each media format asks for one conversion on every returned item.
    /// </summary>
    public class MediaItemPopulate
    {
        public bool MediaVersion { get; set; }
        public bool CanBeDownloaded { get; set; }
        public bool PublishDetails { get; set; }
        public List<MediaFormatBase> MediaFormats { get; set; }
    }
}

namespace ImageVault.Common.Services
{
    public interface IMediaService
    {
        List<MediaItem> Find(MediaItemQuery query);
    }
}
