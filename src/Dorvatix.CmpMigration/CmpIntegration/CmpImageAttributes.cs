/*
 * Reserved mapping targets that Import sends to the image endpoint instead of the field PUT.
 */
namespace Dorvatix.CmpMigration.CmpIntegration;

public class CmpImageAttributes
{
	public const string AltText = "alt_text";
	public const string Description = "description";
}
