/*
 * Holds the state of one migration run that the admin endpoints poll and page: phase and counters,
 * report items, the tracking token, the abort flag and collected mappings and scanned content.
 * Reset returns counters, collections, TargetType and ErrorMessage to their start values but
 * leaves JobId, Aborted and IsRunning untouched, so those have to be set separately.
 */
using EPiServer.Async;
using EPiServer.ServiceLocation;
using System;
using Dorvatix.ImageVaultMigration.Service;
using System.Collections.Generic;
using EPiServer.Core;
using System.Resources;
using System.Globalization;
using EPiServer.Web;
using ImageVault.Common.Data;

namespace Dorvatix.ImageVaultMigration.Controllers
{
    public class MigrationResult
    {
        public readonly object Lock = new object();
        public MigrationPhase MigrationPhase { get; set; }
        public int TotalItemsInCurrentMigrationPhase { get; set; }
        public int ProcessedImageVaultItemsCount { get; set; }
        public int ItemsScanned { get; set; }
        public long TotalBytesProcessed { get; set; }
        public List<ImageVaultMigrationResult> MigratedItems { get; set; } = new List<ImageVaultMigrationResult>();
        public DateTime CurrentDateTime { get; set; }
        public TrackingToken JobId { get; set; }
        public string TargetType { get; set; }
        public Dictionary<int, string> Mappings { get; } = new Dictionary<int, string>();
        public List<KeyValuePair<ContentReference, CultureInfo>> ScannedContentReferences { get; } = new List<KeyValuePair<ContentReference, CultureInfo>>();

        public bool Aborted { get; set; }
        public bool IsRunning { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Only sets the flag; nothing here stops any running work.
        /// </summary>
        public void Abort() => Aborted = true;

        public void Reset()
        {
            // A reset run always starts again in the FileMigration phase.
            MigrationPhase = MigrationPhase.FileMigration; 
            TotalItemsInCurrentMigrationPhase = 0;
            ProcessedImageVaultItemsCount = 0;
            ItemsScanned = 0;
            TotalBytesProcessed = 0;
            MigratedItems.Clear();
            // Reset stamps the server's local time.
            CurrentDateTime = DateTime.Now;
            TargetType = null;
            ErrorMessage = null; 
            Mappings.Clear();
            ScannedContentReferences.Clear();
        }
    }
}
