/*
 * One library folder: its ID, name, parent folder ID and path, and its creation and change
 * timestamps kept as strings.
 */
namespace Dorvatix.CmpMigration.CmpIntegration
{
    // https://api.cmp.optimizely.com/docs/tag/Folders#operation/listFolders
    public class CmpFolderDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Parent_folder_id { get; set; }
        public string Path { get; set; }
        public string Created_at { get; set; }
        public string Modified_at { get; set; }
    }
}
