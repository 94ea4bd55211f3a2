/*
 * Possible outcomes for one item's migration, set on each migration result.
 */
namespace Dorvatix.Common.MigrationResult
{
    public enum AssetMigrationResultType
    {
        UnsupportedType,
        Exception,
        AssetNotUsed,
        Migrated,
        AlreadyMigrated
    }
}
