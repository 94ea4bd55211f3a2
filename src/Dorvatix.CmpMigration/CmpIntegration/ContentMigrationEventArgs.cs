/*
 * Carries one AssetMigrationResult to ContentMigrated handlers, raised once for each processed
 * media item.
 */
using Dorvatix.Common.MigrationResult;

namespace Dorvatix.CmpMigration.CmpIntegration;

public class ContentMigrationEventArgs : EventArgs
{
	public ContentMigrationEventArgs(AssetMigrationResult assetMigrationResult)
	{
		AssetMigrationResult = assetMigrationResult;
	}

	public AssetMigrationResult AssetMigrationResult { get; }
}
