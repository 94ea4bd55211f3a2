/*
 * One CMP field definition, which AddField matches by Name to get Id and type.
 */
namespace Dorvatix.CmpMigration.CmpIntegration;

public class CmpFieldDefinition
{
	public string Id { get; set; }
	public string Name { get; set; }
	public string helper_text { get; set; }
	public bool is_active { get; set; }
	public string type { get; set; }
	public string[] Values { get; set; }
}
