/*
 * Describes one place where an asset is used: the content item and its language, the property
 * holding it, the effects applied, and whether migrating that property succeeded, with any error.
 */
using System.Collections.Generic;

namespace Dorvatix.ImageVaultMigration.Service
{
    public class ImageVaultAssetUsage
    {
        public string ContentLink { get; set; }
        public string ContentName { get; set; } 
        public string ContentUrl { get; set; }
        public string Language { get; set; }
        public IEnumerable<string> Effects { get; set; }
        public string PropertyName { get; set; }
        public PropertyUsageType PropertyType { get; set; }
        public PropertyMigrationStatus PropertyMigrationStatus { get; set; }
        public string ErrorMessage { get; set; }
    }
}
