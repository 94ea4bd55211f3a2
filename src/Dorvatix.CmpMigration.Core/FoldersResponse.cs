/*
 * Shapes for a page of CMP folders, each with its id, name, parent id, path and timestamps.
 */
namespace Dorvatix.CmpMigration.Core;

public class FoldersResponse
{
    public CmpFolderDto[] Data { get; set; }
}

public class CmpFolderDto
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Parent_folder_id { get; set; }
    public string Path { get; set; }
    public string Created_at { get; set; }
    public string Modified_at { get; set; }
}
