/*
 * Content part of an asset record: a type tag and its value.
 */
namespace Dorvatix.CmpMigration.CmpIntegration
{
    // https://api.cmp.optimizely.com/docs/tag/Assets/paths/~1v3~1assets/post
    public class CmpContentDto
    {
        public string type { get; set; }
        public string Value { get; set; }
        
    }
}
