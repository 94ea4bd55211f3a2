/*
 * Holds the next and previous page links of a paged CMP response.
 */
namespace Dorvatix.CmpMigration.CmpIntegration
{
    public class CmpPaginationDto
    {
        public string next { get; set; }
        public string previous { get; set; }
    }
}
