/*
 * Result of one load: a message, the count tree, and two flags.
 */
namespace Dorvatix.Common
{
    public class MigrationInfo
    {
        public string Message { get; set; }
        public MigrationInfoNode Node { get; set; }
        public bool IsError { get; set; }
        public bool IsAsset { get; set; }
    }
}
