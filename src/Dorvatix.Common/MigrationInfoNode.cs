/*
 * One folder or asset in the report, with its name, usage counts and nested child folders.
 */
using System.Collections.Generic;

namespace Dorvatix.Common
{
    public class MigrationInfoNode
    {
        public string Name { get; set; }
        public int TotalNumberOfAssets { get; set; }
        public int NumberOfUsedAssets { get; set; }
        public int NumberOfUnusedAssets { get; set; }
        public IEnumerable<MigrationInfoNode> Children { get; set; }
    }
}
