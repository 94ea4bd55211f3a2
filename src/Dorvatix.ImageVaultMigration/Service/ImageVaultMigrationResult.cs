/*
 * Holds the outcome of migrating one ImageVault asset: its original and new identifiers and links,
 * result type, error, metadata and the places where it is used.
 */
using System;
using System.Collections.Generic;

namespace Dorvatix.ImageVaultMigration.Service
{
    public class ImageVaultMigrationResult
    {
        public string FileName { get; set; }
        public int OriginalFileId { get; set; }
        public string OriginalFileLink { get; set; }
        public string NewFileId { get; set; }
        public string NewFileLink { get; set; }
        public string Type { get; set; }
        public string Url { get; set; }
        public ImageVaultMigrationResultType AssetMigrationResultType { get; set; }
        public string ErrorMessage { get; set; }
        public IEnumerable<KeyValuePair<string, object>> Metadata { get; set; }

        public IList<ImageVaultAssetUsage> AssetUsages { get; set; } = new List<ImageVaultAssetUsage>();

        /// <summary>
        /// Adding through this method also refreshes LastUpdated; adding to AssetUsages directly
        /// does not.
        /// </summary>
        public void AddUsage(ImageVaultAssetUsage usage)
        {
            AssetUsages.Add(usage);
            this.LastUpdated = DateTime.Now;
        }

        /// <summary>
        /// Starts at construction time.
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.Now;

    }
}
