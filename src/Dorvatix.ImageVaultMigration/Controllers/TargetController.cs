/*
 * HTTP endpoints that pass target type and folder parameters to MigrationServiceCms and return its
 * results as JSON or as status codes.
 */
using Microsoft.AspNetCore.Mvc;
using System.Linq;

namespace Dorvatix.ImageVaultMigration.Controllers
{
    public class TargetController : Controller
    {
        private MigrationServiceCms _migrationService;

        public TargetController(MigrationServiceCms migrationService)
        {
            _migrationService = migrationService;
        }

        /// <summary>
        /// Get all metadata fields of a given target type.
        /// </summary>
        [HttpGet]
        public IActionResult GetMetadataFields(TargetType targetType)
        {
            return new JsonResult(_migrationService.GetMetadataFields(targetType));
        }

        public IActionResult GetRequiredMetadataFields(TargetType targetType)
        {
            // Calls the static GetRequiredMetadataFields, so the result does not come from the
            // injected service instance.
            return new JsonResult(MigrationServiceCms.GetRequiredMetadataFields());
        }

        [HttpGet]
        public IActionResult EnsureMetadataFields(TargetType targetType)
        {
            var failed = _migrationService.EnsureMetadataFields(targetType);
            // If any field fails, the whole call becomes a 404 whose body joins the failed entries
            // with "; ". An empty list gives 200.
            if (failed.Count > 0)
            {
                return NotFound("Some CMP metadata fields could not be created (possibly already exist or invalid): " + string.Join("; ", failed));
            }
            return Ok();
        }

        /// <summary>
        /// Get tree nodes (folders)
        /// </summary>
        [HttpGet]
        public IActionResult GetTreeNodes(TargetType targetType, bool noFiltering, string folderId)
        {
            // The service takes folderId before noFiltering, so the arguments are passed in a
            // different order than the action declares them.
            return new JsonResult(_migrationService.GetTreeNodes(targetType, folderId, noFiltering));
        }
    }
}
