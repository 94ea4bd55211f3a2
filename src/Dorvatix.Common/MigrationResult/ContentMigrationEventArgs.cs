/*
 * Event data carrying one item's migration result, fixed when the event arguments are created.
 */
using System;

namespace Dorvatix.Common.MigrationResult
{
    public class ContentMigrationEventArgs : EventArgs
    {
        public ContentMigrationEventArgs(AssetMigrationResult assetMigrationResult)
        {
            AssetMigrationResult = assetMigrationResult;
        }

        public AssetMigrationResult AssetMigrationResult { get; }
    }
}
