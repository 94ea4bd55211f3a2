/*
 * Holds the usages an updater produced and a ForceUpdate flag; Empty() gives no usages and
 * ForceUpdate false.
 */
using System;
using System.Collections.Generic;
using Dorvatix.ImageVaultMigration.Service;

namespace Dorvatix.ImageVaultMigration.PropertyUpdate
{
    public record PropertyUpdaterResult(IEnumerable<ImageVaultAssetUsage> Usages, bool ForceUpdate = false)
    {
        public static PropertyUpdaterResult Empty()
        {
            return new PropertyUpdaterResult(Array.Empty<ImageVaultAssetUsage>(), false);
        }
    }
}
