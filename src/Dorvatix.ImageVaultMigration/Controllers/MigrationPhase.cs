/*
 * Lists the migration phases with fixed numbers 0 to 3, which both JSON libraries write as names
 * instead of numbers.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace Dorvatix.ImageVaultMigration.Controllers
{
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public enum MigrationPhase
    {
        Assessment = 0,
        FileMigration = 1,
        UpdatingProperties = 2,
        Completed = 3
    }
}
