/*
 * Upload URL and form fields returned by the CMP upload-url endpoint.
 */
namespace Dorvatix.CmpMigration.CmpIntegration
{
    public class CmpUploadUrlDto
    {
        public string Url { get; set; }

        public Dictionary<string, object> Upload_meta_fields { get; set; }
    }
}
