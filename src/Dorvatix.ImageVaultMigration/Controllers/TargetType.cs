/*
 * Target asset stores with fixed numbers 0 to 2, which both JSON libraries write as names.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace Dorvatix.ImageVaultMigration.Controllers
{
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public enum TargetType
    {
        CMS = 0,
        QBank = 1,
        CMP = 2
    }
}
