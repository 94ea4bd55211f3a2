/*
 * Paging request for a report the client sends back itself: the items travel in Items, filtered by
 * search text, result types and usage flags.
 */
using Dorvatix.ImageVaultMigration.Service;
using System.Collections.Generic;

namespace Dorvatix.ImageVaultMigration.Controllers
{
    public class UploadedReportPaginationRequest
    {
        public List<ImageVaultMigrationResult> Items { get; set; }

        /// <summary>
        /// With no values given, this asks for the first page of 10 items.
        /// </summary>
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 10;

        public string Search { get; set; }
        public List<ImageVaultMigrationResultType> Types { get; set; }
        public bool HideNoUsages { get; set; }
        public bool OnlyFailedUsages { get; set; }
    }
}
