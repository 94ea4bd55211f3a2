/*
 * Serves the admin screen's JSON endpoints for migrating ImageVault assets into CMS media: licence
 * checks, starting and cancelling a background migration, polling progress, and browsing the
 * migration report. Progress, the job's tracking token, the abort flag and the report items are
 * all read from or written to one injected MigrationResult, so its lifetime decides whether
 * separate requests see the same run. Report views of the live result, of an uploaded file, or of
 * items posted back by the client all go through PaginateResults, which searches, filters, counts
 * and pages a list. An uploaded report is not kept on the server; later pages come from items
 * posted to GetPaginatedUploadedReport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Reflection;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Async;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.Shell.Services.Rest;
using EPiServer.ServiceLocation;
using Dorvatix.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;
using Dorvatix.ImageVaultMigration.Service;
using EPiServer.Core;
using Dorvatix.Licensing;

namespace Dorvatix.ImageVaultMigration.Controllers
{
    public class ImageVaultMigrationController : RestControllerBase
    {
        private readonly IOptions<JsonSerializerOptions> _jsonSerializerOptions;
        private readonly MigrationResult _migrationResult;
        private readonly MigrationServiceCms _migrationService;
        private readonly IBackgroundContextFactory _backgroundContextFactory;
        private readonly TaskExecutor _taskExecutor;

        public ImageVaultMigrationController(
            IOptions<JsonSerializerOptions> jsonSerializerOptions,
            MigrationResult migrationResult,
            MigrationServiceCms migrationService,
            IBackgroundContextFactory backgroundContextFactory,
            TaskExecutor taskExecutor)
        {
            _jsonSerializerOptions = jsonSerializerOptions;
            _migrationResult = migrationResult;
            _migrationService = migrationService;
            _backgroundContextFactory = backgroundContextFactory;
            _taskExecutor = taskExecutor;
        }


        /// <summary>
        /// Both outcomes are returned as HTTP 200, so the client has to tell them apart by shape:
        /// the JSON value true on success, otherwise an object with Title and ErrorMessage.
        /// </summary>
        public async Task<ActionResult> CheckLicenseAsync()
        {
            var validationResult = await _migrationService.ValidateLicenseAsync();
            if (!validationResult.Result)
            {
                return Json(new { Title = validationResult.Title, ErrorMessage = validationResult.Message });
            }


            return Json(true);
        }

        public async Task<ActionResult> GetLicense()
        {
            License license = await _migrationService.PreviewLicense();
            return Json(license);
        }

        /// <summary>
        /// The version shown on the page is the informational version if the assembly has one, else
        /// the assembly version, and null if neither exists.
        /// </summary>
        public ActionResult Index()
        {
            var assembly = typeof(ImageVaultMigrationController).Assembly;
            var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                          ?? assembly.GetName().Version?.ToString();

            ViewData["DorvatixImageVaultMigrationVersion"] = version;
            return View();
        }

        [HttpGet]
        public IActionResult GetMigrationStatus()
        {
            return new JsonResult(new MigrationProgressDto(_migrationResult));
        }

        [HttpGet]
        public IActionResult GetMigrationJobId()
        {
            // Yields JSON null until Migrate has stored a tracking token, since JobId is only
            // assigned there.
            return new JsonResult(_migrationResult.JobId?.Id);
        }

        [HttpPost]
        public IActionResult CancelMigrationJob([FromBody] CancelMigrationJobDto cancelMigrationJobDto)
        {
            // Abort only sets the Aborted flag on the shared result; the executor is then asked to
            // cancel the task tracked under the posted Id, whichever job that is.
            _migrationResult.Abort();
            _taskExecutor.Cancel(cancelMigrationJobDto.Id);

            return Ok();
        }

        [HttpPost]
        public IActionResult Migrate([FromBody] MigrationDto migrationDto)
        {
            // pageLink stays null when a VaultId is given, because the && short-circuits and
            // TryParse never runs; with VaultId null and node "123", TryParse fills pageLink, and
            // an unparsable node rejects the request.
            ContentReference pageLink = null;
            if (!migrationDto.VaultId.HasValue && !ContentReference.TryParse(migrationDto.MigrateFromCMSNode, out pageLink))
            {
                return BadRequest("You need to select a specific vaultId from ImageVault or select a specific node from CMS to migrate ImageVault assets from on demand.");
            }

            // Parsing is case-sensitive and also accepts numeric strings, so the value must be an
            // exact member name or a number.
            if (!Enum.TryParse<TargetType>(migrationDto.TargetType, out var targetType))
            {
                return BadRequest($"Invalid target type {migrationDto.TargetType}");
            }

            // Only null is rejected here; an empty FolderId passes through to the settings.
            if (migrationDto.FolderId == null)
            {
                return BadRequest($"You need to selected a specific folderId from {migrationDto.TargetType}");
            }

            // A fresh Guid per run both registers the task with the executor and is returned to
            // the client, which posts it back to CancelMigrationJob.
            var trackingToken = new TrackingToken(Guid.NewGuid());

            // The task's argument is ignored; the lambda captures migrationDto, targetType and
            // pageLink, which is why all validation and parsing happens before Start. The
            // background context supplies services for the job and is disposed once Migrate
            // returns or throws.
            _taskExecutor.Start(_ =>
            {
                using (var context = _backgroundContextFactory.Create())
                {
                    var service = context.Services.GetRequiredService<ImageVaultMigrationService>();

                    var settings = new MigrationSettings
                    {
                        VaultId = migrationDto.VaultId,
                        TargetType = targetType,
                        FolderId = migrationDto.FolderId,
                        MatchAssetsByName = migrationDto.MatchAssetsByName,
                        SkipAlreadyMappedProperties = migrationDto.SkipAlreadyMappedProperties,
                        DryRun = migrationDto.DryRun,
                        SelectedItemIds = migrationDto.SelectedItemIds,
                        MigrateFromCMSNode = pageLink,
                        Recursive = migrationDto.Recursive,
                        IncludeDependencies = migrationDto.IncludeDependencies,
                        CopyXhtmlPropertiesWithoutImagesToMigrate = migrationDto.CopyXhtmlPropertiesWithoutImagesToMigrate
                    };

                    service.Migrate(settings);
                }
            }, trackingToken);

            // Stored so GetMigrationJobId can hand it out; starting another run overwrites it.
            _migrationResult.JobId = trackingToken;
            return Ok(_migrationResult.JobId.Id);
        }

        [HttpGet]
        public IActionResult DownloadMigrationReport()
        {
            // An empty report is refused rather than sent as an empty JSON array.
            if (_migrationResult.MigratedItems.Count == 0)
            {
                return BadRequest("No migration data available to download.");
            }

            // Written with the injected options, while uploads are read with fresh
            // case-insensitive options, so a downloaded file can be uploaded again even if the
            // injected options change property casing.
            var json = JsonSerializer.Serialize(_migrationResult.MigratedItems, _jsonSerializerOptions.Value);

            // Passing false leaves out the byte-order mark, so the file starts directly with the
            // JSON text.
            var utf8Encoding = new UTF8Encoding(false);
            var jsonBytes = utf8Encoding.GetBytes(json);

            // The stream is handed to the file result, which writes and disposes it after the
            // response; it must not be wrapped in a using here.
            var stream = new MemoryStream(jsonBytes);

            // Uses the server's local time, and the yyyyMMdd_HHmmss pattern makes report names
            // sort in time order.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var fileName = $"migration-report_{timestamp}.json";

            return File(stream, "application/json", fileName);
        }

        [HttpPost]
        public IActionResult UploadMigrationReport(IFormFile file)
        {
            // A missing or empty file is refused like every other upload failure.
            if (file == null || file.Length == 0)
            {
                return BadRequest("No file uploaded or file is empty.");
            }

            try
            {
                // The whole file is read and deserialized in memory; an empty array or JSON null
                // arrives here as an ArgumentException.
                var deserializedItems = ReadAndDeserializeJsonFile<ImageVaultMigrationResult>(file);

                // The first response is always page 1 of ten items with no search or filters
                // applied.
                var paginatedResults = PaginateResults(deserializedItems, page: 1, pageSize: 10);
                return new JsonResult(paginatedResults);
            }
            catch (ArgumentException ex)
            {
                // Messages from this method's own checks are passed through unchanged; any other
                // failure, such as malformed JSON, gets an "Error processing the file" prefix.
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                return BadRequest($"Error processing the file: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the full upload as text and deserializes it as a JSON array with case-insensitive
        /// property names. Malformed JSON makes Deserialize throw, and a literal null or an empty
        /// array is turned into an ArgumentException.
        /// </summary>
        private List<T> ReadAndDeserializeJsonFile<T>(IFormFile file)
        {
            using (var reader = new StreamReader(file.OpenReadStream()))
            {
                var jsonContent = reader.ReadToEnd();

                var deserializationOptions = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                var deserializedObjects = JsonSerializer.Deserialize<List<T>>(jsonContent, deserializationOptions);

                if (deserializedObjects == null || deserializedObjects.Count == 0)
                {
                    throw new ArgumentException("Invalid or empty file content.");
                }

                return deserializedObjects;
            }
        }

        /// <summary>
        /// Builds one page of a report in these steps: counts per result type over all items,
        /// applies search and filters as AND conditions, counts the filtered list, clamps the page
        /// and slices it, then totals usage statuses. The usage totals and the unfiltered counts
        /// always describe the full input, whatever the filters or page.
        /// </summary>
        private PaginatedMigrationResultsDto PaginateResults(
            IList<ImageVaultMigrationResult> items,
            int page = 1,
            int pageSize = 10,
            string search = null,
            IEnumerable<ImageVaultMigrationResultType> types = null,
            bool hideNoUsages = false,
            bool onlyFailedUsages = false)
        {
            // On empty or null input the requested page is echoed back without clamping, and all
            // counts are zero or empty.
            if (items == null || items.Count == 0)
            {
                return new PaginatedMigrationResultsDto
                {
                    Items = new List<ImageVaultMigrationResult>(),
                    TotalItems = 0,
                    CurrentPage = page,
                    PageSize = pageSize,
                    TotalPages = 0,
                    HasPreviousPage = false,
                    HasNextPage = false,
                    ResultCounts = new Dictionary<ImageVaultMigrationResultType, int>(),
                    AllResultCounts = new Dictionary<ImageVaultMigrationResultType, int>(),
                    FilteredResultCounts = new Dictionary<ImageVaultMigrationResultType, int>(),
                    TotalUsages = 0,
                    SuccessfulUsages = 0,
                    FailedUsages = 0,
                    SkippedUsages = 0
                };
            }

            // Out-of-range arguments are corrected rather than rejected; page 0 becomes 1 and
            // pageSize -5 becomes 10, but pageSize has no upper limit.
            if (page < 1)
                page = 1;

            if (pageSize < 1)
                pageSize = 10;

            // These counts are taken before any filter, so they stay the same while the user
            // changes the search or type filters.
            var fullResultCounts = items
                .GroupBy(i => i.AssetMigrationResultType)
                .ToDictionary(g => g.Key, g => g.Count());

            // Each filter below wraps the previous query lazily, and nothing runs until ToList.
            IEnumerable<ImageVaultMigrationResult> filteredEnumerable = items;

            if (!string.IsNullOrWhiteSpace(search))
            {
                // The query is trimmed and lower-cased once; text fields are lower-cased before
                // comparing, but OriginalFileId and NewFileId are compared as they are against the
                // lower-cased query. An item matches if the file or any of its usages matches.
                var query = search.Trim().ToLowerInvariant();

                filteredEnumerable = filteredEnumerable.Where(i =>
                   (!string.IsNullOrEmpty(i.FileName) && i.FileName.ToLowerInvariant().Contains(query)) ||
                   i.OriginalFileId.ToString().Contains(query) ||
                   (!string.IsNullOrEmpty(i.NewFileId) && i.NewFileId.Contains(query)) ||
                   (i.AssetUsages != null && i.AssetUsages.Any(u =>
                       (!string.IsNullOrEmpty(u.ContentLink) && u.ContentLink.ToLowerInvariant().Contains(query)) ||
                       (!string.IsNullOrEmpty(u.ContentName) && u.ContentName.ToLowerInvariant().Contains(query)) ||
                       (!string.IsNullOrEmpty(u.ContentUrl) && u.ContentUrl.ToLowerInvariant().Contains(query)) ||
                       (!string.IsNullOrEmpty(u.Language) && u.Language.ToLowerInvariant().Contains(query)) ||
                       (!string.IsNullOrEmpty(u.PropertyName) && u.PropertyName.ToLowerInvariant().Contains(query)) ||
                       (!string.IsNullOrEmpty(u.ErrorMessage) && u.ErrorMessage.ToLowerInvariant().Contains(query))
                   ))
               );
            }

            // A null or empty type list means no type filter, not "match nothing".
            if (types is not null && types.Any())
            {
                var typeSet = new HashSet<ImageVaultMigrationResultType>(types);
                filteredEnumerable = filteredEnumerable.Where(i => typeSet.Contains(i.AssetMigrationResultType));
            }

            if (hideNoUsages)
            {
                // Items with null or empty AssetUsages are dropped.
                filteredEnumerable = filteredEnumerable.Where(i =>
                    i.AssetUsages is var usages && usages != null && usages.Count > 0);
            }

            if (onlyFailedUsages)
            {
                // Keeps items with at least one usage whose status is Failed or PartiallyFailed.
                filteredEnumerable = filteredEnumerable.Where(i =>
                    i.AssetUsages != null &&
                    i.AssetUsages.Any(u =>
                        u.PropertyMigrationStatus == PropertyMigrationStatus.Failed ||
                        u.PropertyMigrationStatus == PropertyMigrationStatus.PartiallyFailed));
            }

            // Materialized once so the filtered counts, the total and the page slice all come from
            // the same list.
            var filteredList = filteredEnumerable.ToList();

            var filteredResultCounts = filteredList
                .GroupBy(i => i.AssetMigrationResultType)
                .ToDictionary(g => g.Key, g => g.Count());

            int totalItems = filteredList.Count;
            // With 23 filtered items and pageSize 10: 23 / 10 = 2.3, rounded up to 3 pages; page 5
            // is clamped to 3, skips 20 and takes the last 3 items.
            int totalPages = (int)Math.Ceiling((double)totalItems / pageSize);

            // When filters leave nothing, totalPages is 0, the requested page is kept, Skip
            // returns an empty page and HasNextPage is false.
            if (page > totalPages && totalPages > 0)
                page = totalPages;

            var paginatedItems = filteredList
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToList();

            int totalUsages = 0;
            int successfulUsages = 0;
            int failedUsages = 0;
            int skippedUsages = 0;

            // Loops over the unfiltered items, not the filtered list, so these totals cover the
            // whole report. Any status other than Success or Skipped, including PartiallyFailed,
            // counts as failed.
            foreach (var item in items)
            {
                if (item.AssetUsages == null)
                    continue;

                foreach (var usage in item.AssetUsages)
                {
                    totalUsages++;

                    if (usage.PropertyMigrationStatus == PropertyMigrationStatus.Success)
                        successfulUsages++;
                    else if (usage.PropertyMigrationStatus == PropertyMigrationStatus.Skipped)
                        skippedUsages++;
                    else
                        failedUsages++;
                }
            }

            return new PaginatedMigrationResultsDto
            {
                Items = paginatedItems,
                TotalItems = totalItems,
                CurrentPage = page,
                PageSize = pageSize,
                TotalPages = totalPages,
                HasPreviousPage = page > 1,
                HasNextPage = page < totalPages,
                ResultCounts = fullResultCounts,
                AllResultCounts = fullResultCounts,
                FilteredResultCounts = filteredResultCounts,
                TotalUsages = totalUsages,
                SuccessfulUsages = successfulUsages,
                FailedUsages = failedUsages,
                SkippedUsages = skippedUsages
            };
        }

        /// <summary>
        /// Takes types as a comma-separated list of enum names, drops unknown names, and pages the
        /// live report held in the shared result.
        /// </summary>
        [HttpGet]
        public IActionResult GetPaginatedMigrationResults(
           [FromQuery] int page = 1,
           [FromQuery] int pageSize = 10,
           [FromQuery] string search = null,
           [FromQuery] string types = null,
           [FromQuery] bool hideNoUsages = false,
           [FromQuery] bool onlyFailedUsages = false)
        {
            IEnumerable<ImageVaultMigrationResultType> parsedTypes = null;

            if (!string.IsNullOrWhiteSpace(types))
            {
                // Blank entries and surrounding spaces are removed before parsing; if every name
                // is unknown, the list ends up empty and PaginateResults applies no type filter.
                parsedTypes = types.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                   .Select(t => Enum.TryParse<ImageVaultMigrationResultType>(t, out var parsed) ? parsed : (ImageVaultMigrationResultType?)null)
                                   .Where(e => e.HasValue)
                                   .Select(e => e.Value)
                                   .ToList();
            }

            var paginatedResults = PaginateResults(
                _migrationResult.MigratedItems,
                page,
                pageSize,
                search,
                parsedTypes,
                hideNoUsages,
                onlyFailedUsages);

            return new JsonResult(paginatedResults);
        }

        /// <summary>
        /// Pages a report whose items the client posts in full with each request, such as a
        /// previously uploaded file; a present but empty list yields the zeroed result rather than
        /// an error.
        /// </summary>
        [HttpPost]
        public IActionResult GetPaginatedUploadedReport([FromBody] UploadedReportPaginationRequest request)
        {
            if (request.Items == null)
            {
                return BadRequest("No items provided in the request.");
            }

            var paginatedResults = PaginateResults(
                request.Items,
                request.Page,
                request.PageSize,
                request.Search,
                request.Types,
                request.HideNoUsages,
                request.OnlyFailedUsages);

            return new JsonResult(paginatedResults);
        }
    }


    /// <summary>
    /// ResultCounts and AllResultCounts both hold per-type counts over the unfiltered items, and
    /// FilteredResultCounts holds them after search and filters. The usage totals cover every item
    /// in the input, not just the current page.
    /// </summary>
    public class PaginatedMigrationResultsDto
    {
        public IDictionary<ImageVaultMigrationResultType, int> ResultCounts { get; set; }
        public IDictionary<ImageVaultMigrationResultType, int> AllResultCounts { get; set; }
        public IDictionary<ImageVaultMigrationResultType, int> FilteredResultCounts { get; set; }

        public List<ImageVaultMigrationResult> Items { get; set; }
        public int TotalItems { get; set; }
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
        public int TotalPages { get; set; }
        public bool HasPreviousPage { get; set; }
        public bool HasNextPage { get; set; }

        public int TotalUsages { get; set; }
        public int SuccessfulUsages { get; set; }
        public int FailedUsages { get; set; }
        public int SkippedUsages { get; set; }
    }

    /// <summary>
    /// TargetType is parsed by name into the TargetType enum. A request needs either VaultId or a
    /// parsable MigrateFromCMSNode, and a non-null FolderId.
    /// </summary>
    public class MigrationDto
    {
        public string TargetType { get; set; }
        public int? VaultId { get; set; }
        public string FolderId { get; set; }
        public bool MatchAssetsByName { get; set; }
        public bool SkipAlreadyMappedProperties { get; set; }
        public bool DryRun { get; set; }
        public string MigrateFromCMSNode { get; set; }
        public bool Recursive { get; set; }
        public bool IncludeDependencies { get; set; }
        public bool CopyXhtmlPropertiesWithoutImagesToMigrate { get; set; }
        public int[] SelectedItemIds { get; set; }
    }

    public class VaultDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Expected to be the tracking Guid that Migrate returned.
    /// </summary>
    public class CancelMigrationJobDto
    {
        public Guid Id { get; set; }
    }

}
