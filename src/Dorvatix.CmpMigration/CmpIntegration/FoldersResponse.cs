/*
 * Response envelope holding library folder records in Data.
 */
namespace Dorvatix.CmpMigration.CmpIntegration
{
    public class FoldersResponse
    {
        public CmpFolderDto[] Data { get; set; }
    }
}
