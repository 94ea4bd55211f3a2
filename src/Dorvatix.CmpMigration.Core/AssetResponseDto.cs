/*
 * Shapes for CMP asset listings: a page of assets with a total count, and per asset its id, title,
 * type, MIME type, extension and content.
 */
namespace Dorvatix.CmpMigration.Core;

public class AssetResponseDto
{
    public CmpAssetPostResultDto[] Data { get; set; }
    public int Total_count { get; set; }
}

public class CmpAssetPostResultDto
{
    public string Id { get; set; }
    public string Title { get; set; }
    public string type { get; set; }
    public string Mime_type { get; set; }
    public string File_extension { get; set; }
    public CmpContentDto Content { get; set; }
}

public class CmpContentDto
{
    public string type { get; set; }
    public string Value { get; set; }
}
