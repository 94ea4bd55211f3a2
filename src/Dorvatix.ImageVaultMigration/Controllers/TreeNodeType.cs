/*
 * Kinds of tree node with fixed numbers 0 to 2, which both JSON libraries write as names rather
 * than numbers.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace Dorvatix.ImageVaultMigration.Controllers
{
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public enum TreeNodeType
    {
        Page = 0,
        Folder = 1,
        StartPage = 2
    }
}
