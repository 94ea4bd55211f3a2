/*
 * Turns a MigrationResult into a progress snapshot for the admin interface. The constructor copies
 * the counters, phase, target, abort flag and error message, and picks a short list of recently
 * touched items to show.
 */
using System.Collections.Generic;
using Dorvatix.ImageVaultMigration.Service;
using System.Linq;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace Dorvatix.ImageVaultMigration.Controllers
{
    public class MigrationProgressDto
    {
        public MigrationProgressDto(MigrationResult migrationResult)
        {
            MigrationPhase = migrationResult.MigrationPhase;
            TotalItems = migrationResult.TotalItemsInCurrentMigrationPhase;
            ProcessedImageVaultItemsCount = migrationResult.ProcessedImageVaultItemsCount;
            ItemsScanned = migrationResult.ItemsScanned;
            TotalBytesProcessed = migrationResult.TotalBytesProcessed;
            LastMigratedItems = GetLastMigrationItems(migrationResult);
            CurrentDateTime = migrationResult.CurrentDateTime;
            this.TargetType = migrationResult.TargetType;
            Aborted = migrationResult.Aborted;
            ErrorMessage = migrationResult.ErrorMessage;
        }

        /// <summary>
        /// Sorts items newest first by LastUpdated, then filters them and keeps at most 10; Where
        /// and Take keep that order. During FileMigration every item passes, and in any other phase
        /// only items with at least one asset usage pass. Example: 15 items in UpdatingProperties,
        /// 4 of them with usages, give those 4, newest first.
        /// </summary>
        private List<ImageVaultMigrationResult> GetLastMigrationItems(MigrationResult migrationResult)
        {
            return migrationResult.MigratedItems
                .OrderByDescending(x => x.LastUpdated)
                .Where(x =>
                    migrationResult.MigrationPhase == MigrationPhase.FileMigration ||
                    x.AssetUsages.Any())
                .Take(10)
                .ToList();
        }

        public MigrationPhase MigrationPhase { get; set; }
        public int TotalItems { get; set; }
        public int ProcessedImageVaultItemsCount { get; set; }
        public int ItemsScanned { get; set; }
        public long TotalBytesProcessed { get; set; }
        public List<ImageVaultMigrationResult> LastMigratedItems { get; set; }
        public System.DateTime CurrentDateTime { get; set; }
        public string TargetType { get; set; }
        public bool Aborted { get; set; }
        public string ErrorMessage { get; set; }
    }
}
