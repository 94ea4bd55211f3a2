/*
 * The example site's content models. Pages and blocks carry ImageVault media and rich text marked
 * [ImageVaultMigrationTo] with the CMS property each migrates into; media types name their file
 * extensions, and the image type holds the Iv* metadata the ImageVault migration copies onto the
 * images it brings over. As on the CMS stand-in, each property reads and writes the item's
 * Property collection.
 */
using Dorvatix.ImageVaultMigration.Service;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.Framework.DataAnnotations;
using ImageVault.EPiServer;

namespace Dorvatix.Example;

public class StandardPage : PageData
{
    /// <summary>
    /// The target is named with nameof, so a refactoring rename of NewImage also updates the
    /// attribute, which a plain string would not.
    /// </summary>
    [ImageVaultMigrationTo(nameof(NewImage))]
    public virtual MediaReference Image { get => this.GetPropertyValue<MediaReference>(nameof(Image)); set => this.SetPropertyValue(nameof(Image), value); }

    public virtual ContentReference NewImage { get => this.GetPropertyValue<ContentReference>(nameof(NewImage)); set => this.SetPropertyValue(nameof(NewImage), value); }

    /// <summary>
    /// MainBody and NewMainBody both carry CultureSpecific, so each language version keeps its own
    /// source text and its own migrated text.
    /// </summary>
    [CultureSpecific]
    [ImageVaultMigrationTo(nameof(NewMainBody))]
    public virtual XhtmlString MainBody { get => this.GetPropertyValue<XhtmlString>(nameof(MainBody)); set => this.SetPropertyValue(nameof(MainBody), value); }

    [CultureSpecific]
    public virtual XhtmlString NewMainBody { get => this.GetPropertyValue<XhtmlString>(nameof(NewMainBody)); set => this.SetPropertyValue(nameof(NewMainBody), value); }

    /// <summary>
    /// This property has no ImageVaultMigrationTo attribute, so it names no migration target.
    /// </summary>
    public virtual ContentArea MainContentArea { get => this.GetPropertyValue<ContentArea>(nameof(MainContentArea)); set => this.SetPropertyValue(nameof(MainContentArea), value); }

    /// <summary>
    /// A block type used as a property is a local block stored with the page, so its Image and
    /// NewImage are values on the page rather than separate content items.
    /// </summary>
    public virtual TeaserBlock Teaser { get => this.GetPropertyValue<TeaserBlock>(nameof(Teaser)); set => this.SetPropertyValue(nameof(Teaser), value); }

    /// <summary>
    /// Each item in this list carries its own Image and NewImage pair.
    /// </summary>
    public virtual IList<TeaserBlock> Teasers { get => this.GetPropertyValue<IList<TeaserBlock>>(nameof(Teasers)); set => this.SetPropertyValue(nameof(Teasers), value); }
}

public class TeaserBlock : BlockData
{
    public virtual string Heading { get => this.GetPropertyValue<string>(nameof(Heading)); set => this.SetPropertyValue(nameof(Heading), value); }

    /// <summary>
    /// nameof resolves inside TeaserBlock, so this points at the block's own NewImage, not the page
    /// property of the same name.
    /// </summary>
    [ImageVaultMigrationTo(nameof(NewImage))]
    public virtual MediaReference Image { get => this.GetPropertyValue<MediaReference>(nameof(Image)); set => this.SetPropertyValue(nameof(Image), value); }

    public virtual ContentReference NewImage { get => this.GetPropertyValue<ContentReference>(nameof(NewImage)); set => this.SetPropertyValue(nameof(NewImage), value); }
}

/// <summary>
/// The CMS matches an uploaded file's extension against these lists to pick the media type; jpg and
/// jpeg are both listed, so either spelling becomes an ImageFile.
/// </summary>
[MediaDescriptor(ExtensionString = "jpg,jpeg,png,gif,webp")]
public class ImageFile : ImageData
{
    public virtual string AltText { get => this.GetPropertyValue<string>(nameof(AltText)); set => this.SetPropertyValue(nameof(AltText), value); }
    public virtual string Description { get => this.GetPropertyValue<string>(nameof(Description)); set => this.SetPropertyValue(nameof(Description), value); }
    public virtual string Copyright { get => this.GetPropertyValue<string>(nameof(Copyright)); set => this.SetPropertyValue(nameof(Copyright), value); }
    /// <summary>
    /// From here on the properties hold ImageVault metadata; IvMediaId and IvVaultId are ints and
    /// IvDateAdded is a DateTime, while the rest are strings.
    /// </summary>
    public virtual string IvAgreement { get => this.GetPropertyValue<string>(nameof(IvAgreement)); set => this.SetPropertyValue(nameof(IvAgreement), value); }
    public virtual string IvCategories { get => this.GetPropertyValue<string>(nameof(IvCategories)); set => this.SetPropertyValue(nameof(IvCategories), value); }
    public virtual string IvEffectUsed { get => this.GetPropertyValue<string>(nameof(IvEffectUsed)); set => this.SetPropertyValue(nameof(IvEffectUsed), value); }
    public virtual int IvMediaId { get => this.GetPropertyValue<int>(nameof(IvMediaId)); set => this.SetPropertyValue(nameof(IvMediaId), value); }
    public virtual string IvMediaShare { get => this.GetPropertyValue<string>(nameof(IvMediaShare)); set => this.SetPropertyValue(nameof(IvMediaShare), value); }
    public virtual string IvPublishingSources { get => this.GetPropertyValue<string>(nameof(IvPublishingSources)); set => this.SetPropertyValue(nameof(IvPublishingSources), value); }
    public virtual int IvVaultId { get => this.GetPropertyValue<int>(nameof(IvVaultId)); set => this.SetPropertyValue(nameof(IvVaultId), value); }
    public virtual string IvVaultName { get => this.GetPropertyValue<string>(nameof(IvVaultName)); set => this.SetPropertyValue(nameof(IvVaultName), value); }
    public virtual DateTime IvDateAdded { get => this.GetPropertyValue<DateTime>(nameof(IvDateAdded)); set => this.SetPropertyValue(nameof(IvDateAdded), value); }
    public virtual string IvAddedBy { get => this.GetPropertyValue<string>(nameof(IvAddedBy)); set => this.SetPropertyValue(nameof(IvAddedBy), value); }
    public virtual string IvState { get => this.GetPropertyValue<string>(nameof(IvState)); set => this.SetPropertyValue(nameof(IvState), value); }
}

/// <summary>
/// None of these extensions appears in ImageFile's list, so each listed extension maps to exactly
/// one media class.
/// </summary>
[MediaDescriptor(ExtensionString = "pdf,txt,zip,docx")]
public class GenericMedia : MediaData
{
    public virtual string Copyright { get => this.GetPropertyValue<string>(nameof(Copyright)); set => this.SetPropertyValue(nameof(Copyright), value); }
}
