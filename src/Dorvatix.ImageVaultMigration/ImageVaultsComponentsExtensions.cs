/*
 * Emits the script and stylesheet tags for two client web components, resolved under the module's
 * ClientResources/dist folder, as one prebuilt HTML string for a view to output. The tags are
 * collected in a builder and then written out once with the default HTML encoder.
 */
using EPiServer.Shell;
using EPiServer.SpecializedProperties;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Text.Encodings.Web;

namespace Dorvatix.ImageVaultMigration;

public static class ImageVaultsComponentsExtensions {
    private const string Dist = "ClientResources/dist";

    public static IHtmlContent RegisterImageVaultMigrationComponents(this IHtmlHelper htmlHelper) {
        var content = new HtmlContentBuilder();

        var qBankScriptsTag = new TagBuilder("script");
        // Module scripts run deferred, after the document has been parsed.
        qBankScriptsTag.Attributes.Add("type", "module");
        qBankScriptsTag.Attributes.Add("src", Paths.ToClientResource(typeof(ImageVaultsComponentsExtensions), $"{Dist}/qbank-folder-picker-web-component.js"));
        content.AppendHtml(qBankScriptsTag);

        var qBankCssTag = new TagBuilder("link");
        qBankCssTag.Attributes.Add("rel", "stylesheet");
        qBankCssTag.Attributes.Add("href", Paths.ToClientResource(typeof(ImageVaultsComponentsExtensions), $"{Dist}/qbank-folder-picker-web-component.css"));
        content.AppendHtml(qBankCssTag);

        var vaultPickerScriptsTag = new TagBuilder("script");
        vaultPickerScriptsTag.Attributes.Add("type", "module");
        vaultPickerScriptsTag.Attributes.Add("src", Paths.ToClientResource(typeof(ImageVaultsComponentsExtensions), $"{Dist}/vault-picker-web-component.js"));
        content.AppendHtml(vaultPickerScriptsTag);

        var vaultPickerCssTag = new TagBuilder("link");
        vaultPickerCssTag.Attributes.Add("rel", "stylesheet");
        vaultPickerCssTag.Attributes.Add("href", Paths.ToClientResource(typeof(ImageVaultsComponentsExtensions), $"{Dist}/vault-picker-web-component.css"));
        content.AppendHtml(vaultPickerCssTag);

        return HtmlStringWriter(content);
    }

    /// <summary>
    /// Writing the builder to a string encodes attribute values such as the resource URLs. Wrapping
    /// the result in HtmlString stops Razor from encoding it a second time.
    /// </summary>
    private static HtmlString HtmlStringWriter(HtmlContentBuilder content) {
        using var stringWriter = new StringWriter();
        content.WriteTo(stringWriter, HtmlEncoder.Default);
        return new HtmlString(stringWriter.ToString());
    }
}
