/*
 * Carries one migration job's choices, which the migration service reads and also passes to the
 * property updaters.
 */
using EPiServer.Core;
using Dorvatix.ImageVaultMigration.Controllers;

namespace Dorvatix.ImageVaultMigration.Service
{
    public class MigrationSettings
    {
        public int? VaultId { get; set; }
        public TargetType TargetType { get; set; }
        public string FolderId { get; set; }
        /// <summary>
        /// When set, no vault files are migrated and only content found from this node is updated.
        /// </summary>
        public ContentReference MigrateFromCMSNode { get; set; }
        public int[] SelectedItemIds { get; set; }
        public bool MatchAssetsByName { get; set; } = true;
        public bool SkipAlreadyMappedProperties { get; set; } = true;
        public bool Recursive { get; set; } = true;
        public bool IncludeDependencies { get; set; } = true;
        /// <summary>
        /// Defaults to true, so a job saves no content unless a caller turns it off.
        /// </summary>
        public bool DryRun { get; set; } = true;
        public bool CopyXhtmlPropertiesWithoutImagesToMigrate { get; set; }
    }
}
