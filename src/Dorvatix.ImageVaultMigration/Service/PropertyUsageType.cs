/*
 * Kinds of place where an asset is used in content, from direct media references and XHTML to
 * blocks, serialized as names.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace Dorvatix.ImageVaultMigration.Service
{
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public enum PropertyUsageType
    {
        MediaReference,
        XHtml,
        ContentAreaInlineBlock,
        BlockAsProperty,
        ListOfBlockAsProperty
    }
}
