/*
 * Outcome of migrating one item: its name, result kind, message, time taken and new reference.
 */
namespace Dorvatix.Common.MigrationResult
{
    public class AssetMigrationResult
    {
        public string ContentName { get; set; }
        public AssetMigrationResultType AssetMigrationResultType { get; set; }
        public string Message { get; set; }
        public int MigrationTime { get; set; }
        public string NewReference { get; set; }
    }
}
