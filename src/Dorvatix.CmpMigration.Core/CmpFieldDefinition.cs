/*
 * Field definitions as CMP lists them, plus the two image attribute names that Import sends to the
 * image endpoint rather than as fields.
 */
namespace Dorvatix.CmpMigration.Core;

public class CmpFieldDefinition
{
    public string id { get; set; }
    public string name { get; set; }
    public string type { get; set; }
    public string[] values { get; set; }
}
public class CmpImageAttributes
{
    public const string AltText = "alt_text";
    public const string Description = "description";
}
