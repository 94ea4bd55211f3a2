/*
 * Outcome kinds for migrating one ImageVault item, with fixed numbers, which both JSON libraries
 * write as names.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace Dorvatix.ImageVaultMigration.Service
{
    /// <remarks>
    /// Remember to update WebUi\services.js with new types.
    /// </remarks>
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public enum ImageVaultMigrationResultType
    {
        /// <summary>
        /// Because every member has an explicit number, adding a new type at the end leaves
        /// existing numeric values unchanged.
        /// </summary>
        UnsupportedType = 0,
        Exception = 1,
        ImageVaultMediaFileMissing = 2,
        Migrated = 3,
        MigratedWithoutMetadata = 4,
        AlreadyMigrated = 5,
        DryRun = 6,
        SkippedBecauseOfLackOfAttribute = 7
    }
}
