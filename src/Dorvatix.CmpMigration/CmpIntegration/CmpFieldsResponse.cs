/*
 * Response body of the CMP fields listing, with definitions and pagination.
 */
namespace Dorvatix.CmpMigration.CmpIntegration;

public class CmpFieldsResponse
{
	public IEnumerable<CmpFieldDefinition> data { get; set; }
	public CmpPaginationDto Pagination { get; set; }
}
