/*
 * Per-property outcome of rewriting content, which both JSON libraries write as names.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace Dorvatix.ImageVaultMigration.Service
{
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public enum PropertyMigrationStatus
    {
        /// <summary>
        /// Members get implicit numbers from 0 in order, so NotMigrated is the value of any unset
        /// field.
        /// </summary>
        NotMigrated,
        DryRun,
        Success,
        SuccessWithoutMetadata,
        /// <summary>
        /// Skipped because the source asset was not found.
        /// </summary>
        Skipped,
        ValidationException,
        Exception,
        Failed,
        PartiallyFailed,
        ManuallyMigrated,
        PropertyMigrated,
        PropertyMigratedValidationError,
        PropertyMigratedError,
        Unknown
    }
}
