/*
 * One asset record returned by the library: its ID, title, type, MIME type, file extension and
 * content block.
 */
namespace Dorvatix.CmpMigration.CmpIntegration
{
    // https://api.cmp.optimizely.com/docs/tag/Assets/paths/~1v3~1assets/post
    public class CmpAssetPostResultDto
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string type { get; set; }
        public string Mime_type { get; set; }
        public string File_extension { get; set; }
        public CmpContentDto Content { get; set; }
    }
}
