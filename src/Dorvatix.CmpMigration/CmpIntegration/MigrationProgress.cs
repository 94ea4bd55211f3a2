/*
 * Holds a running count of migrated items and the name of the last one updated. ClearStatistics
 * resets both at the start of a run.
 */
using EPiServer.ServiceLocation;

namespace Dorvatix.CmpMigration.CmpIntegration;

/// <summary>
/// One shared instance, so GetProgress reads the counters that a running Migrate request raises.
/// </summary>
[ServiceConfiguration(typeof(MigrationProgress), Lifecycle = ServiceInstanceScope.Singleton)]
public class MigrationProgress
{
	public int NumberOfMigratedContents { get; set; }
	public string LastUpdatedContentName { get; set; }

	public void ClearStatistics()
	{
		NumberOfMigratedContents = 0;
		LastUpdatedContentName = string.Empty;
	}
}
