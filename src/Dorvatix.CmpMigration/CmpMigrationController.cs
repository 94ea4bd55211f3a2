/*
 * Serves the admin tool's page and its JSON endpoints, all limited to the three administrator
 * roles. Index renders the page, and the other actions check the licence, save field mappings,
 * list library folders, start a migration, poll its progress and list mapped fields that the
 * library lacks. Field mappings live on the shared options instance: UpdateMigrationFields
 * replaces them, and Migrate, GetConfigurationFields and GetNotExistingFields read whatever was
 * stored last. Migrate resets the progress counters and raises them through an event while it
 * runs, and GetProgress reports them. Each action that talks to the library resolves a client from
 * the service locator and builds its own folder and field helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dorvatix.CmpMigration.CmpIntegration;
using Dorvatix.Common;
using EPiServer;
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.Shell;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Optimizely.Cmp.Client;

namespace Dorvatix.CmpMigration
{
    /// <summary>
    /// Applies to every action below, so a user needs at least one of these roles.
    /// </summary>
    [Authorize(Roles = "CmsAdmin,WebAdmins,Administrators")]
    public class CmpMigrationController : Controller
    {
        private readonly IContentModelUsage _contentModelUsage;
        private readonly IContentRepository _contentRepository;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IPropertyDefinitionRepository _propertyDefinitionRepository;
        private readonly IDAMAssetIdentityResolver _damAssetIdentityResolver;
        private readonly MigrationInfoLoader _migrationInfoLoader;
        /// <summary>
        /// Counters that Migrate resets and updates and that GetProgress reads.
        /// </summary>
        private readonly MigrationProgress _migrationProgress;
        private readonly IScheduledJobRepository _scheduledJobRepository;
        /// <summary>
        /// Value is the same options instance on every request, so mappings written to it are seen
        /// by later calls.
        /// </summary>
        private readonly IOptions<CmpMigrationOptions> _optionsAccessor;

        public CmpMigrationController(
            IContentModelUsage contentModelUsage,
            IContentRepository contentRepository,
            IContentTypeRepository contentTypeRepository,
            IPropertyDefinitionRepository propertyDefinitionRepository,
            IDAMAssetIdentityResolver damAssetIdentityResolver,
            MigrationInfoLoader migrationInfoLoader,
            MigrationProgress migrationProgress,
            IScheduledJobRepository scheduledJobRepository,
            IOptions<CmpMigrationOptions> options)
        {
            _contentModelUsage = contentModelUsage;
            _contentRepository = contentRepository;
            _contentTypeRepository = contentTypeRepository;
            _propertyDefinitionRepository = propertyDefinitionRepository;
            _damAssetIdentityResolver = damAssetIdentityResolver;
            _migrationInfoLoader = migrationInfoLoader;
            _migrationProgress = migrationProgress;
            _scheduledJobRepository = scheduledJobRepository;
            _optionsAccessor = options;
        }
        
        /// <summary>
        /// Builds the page model with two URLs. The scheduled-job link targets the first job whose
        /// type name ends in .DamTrackingJob. If there is no such job, the ID part is empty and the
        /// link ends at detailScheduledJob/.
        /// </summary>
        public IActionResult Index()
        {
            var damTrackingJobId = "";
            var damTrackingJob = _scheduledJobRepository.List()
                .FirstOrDefault(x => x.TypeName.EndsWith(".DamTrackingJob"));

            if (damTrackingJob != null)
            {
                damTrackingJobId = damTrackingJob.ID.ToString();
            }

            var scheduledJobUrl =
                Paths.ToResource("EPiServer.Cms.UI.Admin", "default#/ScheduledJobs/detailScheduledJob/" +
                                                           damTrackingJobId);

            var editUrl = Paths.ToResource("CMS", "") +
                          "#context=epi.cms.contentdata:///####";
            var model = new CmpPluginModel
            {
                ScheduledJobUrl = scheduledJobUrl,
                EditUrl = editUrl
            };
            return View(model);
        }

        /// <summary>
        /// Returns either the bare value true or an object with Title and ErrorMessage, so callers
        /// must check which shape they received. The key is read from options on each call.
        /// </summary>
        public async Task<IActionResult> CheckAuthentication()
        {
            var licenseResult = await Validator.ValidateAsync(_optionsAccessor.Value.LicenseKey, true, false);

            if (!licenseResult.Result)
            {
                return Json(new { licenseResult.Title, ErrorMessage = licenseResult.Message });
            }

            return Json(true);
        }

        /// <summary>
        /// Replaces the whole mapping instead of merging, so a body with an empty Fields list
        /// clears it. Duplicate CMS names keep the last CMP name, e.g. [Title→a, Title→b] stores
        /// Title→b. The change lives only on the in-memory options instance.
        /// </summary>
        [HttpPost]
        public IActionResult UpdateMigrationFields([FromBody] MigrationFieldsDto migrationFieldsDto)
        {
            _optionsAccessor.Value.FieldMappings = new Dictionary<string, string>();

            foreach (var field in migrationFieldsDto.Fields)
            {
                _optionsAccessor.Value.FieldMappings[field.CmsName] = field.CmpName;
            }

            return Ok();
        }

        [HttpPost]
        public async Task<IActionResult> Migrate([FromBody] MigrationDto migrationDto)
        {
            // Errors come back as a normal JSON result with IsSuccess false, not as an HTTP error
            // status.
            if (string.IsNullOrWhiteSpace(migrationDto.contentId) ||
                !ContentReference.TryParse(migrationDto.contentId, out var contentReference))
            {
                return GetErrorDto("Cannot read content reference");
            }

            if (!_contentRepository.TryGet<IContent>(contentReference, out var migrationContent))
            {
                return GetErrorDto("Cannot read content");
            }

            // Counters are reset at the start of each run, so a poll between runs still shows the
            // previous run's totals.
            _migrationProgress.ClearStatistics();
            migrationDto.useExistingFolder = true; // always migrate to existing CMP folder, we need CMP id -> name mapping for inheritance
            
            // The helpers are built for this request and share one client.
            var cmpClient = ServiceLocator.Current.GetInstance<ICmpClient>();
            var folderManager = new FolderManager(cmpClient, _contentRepository);
            var fieldsRepository = new FieldsRepository(cmpClient);

            var migration =
                new CmpIntegration.CmpMigration(new CmpUploader(), _contentModelUsage, _contentRepository,
                    _contentTypeRepository, _propertyDefinitionRepository, _damAssetIdentityResolver, folderManager,
                    fieldsRepository, _optionsAccessor);

            // Raised once for each migrated content item. It raises the count and records that
            // item's name for progress polling.
            migration.ContentMigrated += (sender, e) =>
            {
                _migrationProgress.NumberOfMigratedContents += 1;
                _migrationProgress.LastUpdatedContentName = e.AssetMigrationResult.ContentName;
            };

            // Media is matched before folders. Any other content, such as a page, gets an error
            // result.
            switch (migrationContent)
            {
                case IContentMedia media:
                    // Mappings are read at call time, so the latest UpdateMigrationFields body
                    // applies. The single result is wrapped in a one-element array so that both
                    // branches return the same Log shape.
                    var assetMigrationResult = await migration.MoveAssetToCmp(migrationContent,
                        migrationDto.moveNotUsedAssets, migrationDto.removeAssetAfterMove, migrationDto.folderId,
                        migrationDto.keepFoldersStructure, migrationDto.matchAssetsByName, null, _optionsAccessor.Value.FieldMappings);

                    return GetSuccessDto(new[] { assetMigrationResult });

                case ContentFolder contentFolder:
                    // descendants is passed only on this branch. For a single media item it has no
                    // effect.
                    var folderMigrationResults = await migration.MoveFolderToCmp(contentFolder,
                        migrationDto.descendants, migrationDto.moveNotUsedAssets, migrationDto.removeAssetAfterMove,
                        migrationDto.folderId, migrationDto.keepFoldersStructure, migrationDto.matchAssetsByName,
                        _optionsAccessor.Value.FieldMappings);

                    return GetSuccessDto(folderMigrationResults);

                default:
                    return GetErrorDto("Only Media and folders are available for migration");
            }
        }

        [HttpGet]
        public IActionResult LoadInfo(ContentReference selectedContent)
        {
            // An empty or missing reference is rejected with status 400 before the loader runs.
            if (ContentReference.IsNullOrEmpty(selectedContent))
            {
                return BadRequest("ContentReference cannot be empty");
            }

            var dto = _migrationInfoLoader.Load(selectedContent);

            return new JsonResult(dto);
        }

        /// <summary>
        /// folderId is passed through unchanged. The result keeps only the Id and Name of each
        /// folder.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetFolders(string folderId)
        {
            var cmpClient = ServiceLocator.Current.GetInstance<ICmpClient>();

            var folderManager = new FolderManager(cmpClient, _contentRepository);

            var folders = await folderManager.GetFolders(folderId);

            return new JsonResult(folders.Select(x => new { Id = x.Id, Name = x.Name }).ToList());
        }

        [HttpGet]
        public IActionResult GetProgress()
        {
            return new JsonResult(new
                { _migrationProgress.NumberOfMigratedContents, _migrationProgress.LastUpdatedContentName });
        }

        /// <summary>
        /// True when at least one direct child is a ContentFolder. Media children do not count, and
        /// deeper levels are not searched.
        /// </summary>
        [HttpGet]
        public IActionResult ContentHasSubfolders(ContentReference contentLink)
        {
            var subfolders =
                _contentRepository.GetChildren<IContent>(contentLink).OfType<ContentFolder>();

            return new JsonResult(subfolders.Any());
        }

        [HttpGet]
        public async Task<IActionResult> GetNotExistingFields()
        {
            var errorList = new List<string>();
            // Library field names are the mapping values, and alt_text and description are left
            // out of the check. A null options value or mapping yields null here, which the next
            // test treats like an empty list.
            var migrationFields = _optionsAccessor.Value?.FieldMappings?.Values
                .Where(x => x != CmpImageAttributes.AltText && x != CmpImageAttributes.Description)
                .ToList();

            // With nothing to check, an empty list is returned without contacting the library.
            if (migrationFields?.Any() != true)
            {
                return new JsonResult(new
                {
                    fields = errorList
                });
            }

            try
            {
                var cmpClient = ServiceLocator.Current.GetInstance<ICmpClient>();
                var fieldsRepository = new FieldsRepository(cmpClient);

                var cmpFields = (await fieldsRepository.GetFields()).ToList();
                var fieldDefinitions = cmpFields.Select(x => x.Name).ToList();

                foreach (var field in migrationFields)
                {
                    // Exact, case-sensitive match: a mapping to headline is reported when the
                    // library only has Headline.
                    if (!fieldDefinitions.Contains(field))
                    {
                        errorList.Add(field);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure adds its message to the same list as the missing field names, so the
                // client sees it as one more entry.
                errorList.Add(e.Message);
            }

            return new JsonResult(new
            {
                fields = errorList
            });
        }

        [HttpGet]
        public IActionResult GetConfigurationFields()
        {
            // Returns the mappings as CmsName/CmpName pairs in the dictionary's enumeration order.
            return new JsonResult(_optionsAccessor.Value.FieldMappings.Select(migrationField => new MigrationField()
            {
                    CmsName = migrationField.Key, CmpName = migrationField.Value
            }).ToList());
        }

        /// <summary>
        /// Log is left null on errors.
        /// </summary>
        private JsonResult GetErrorDto(string message)
        {
            return new JsonResult(new MigrationResultDto
            {
                Message = message,
                IsSuccess = false
            });
        }

        /// <summary>
        /// The message is fixed; per-asset outcomes appear only in Log.
        /// </summary>
        private JsonResult GetSuccessDto(IEnumerable<Common.MigrationResult.AssetMigrationResult> assetMigrationResults)
        {
            return new JsonResult(new MigrationResultDto
            {
                Message = "Import completed",
                IsSuccess = true,
                Log = assetMigrationResults
            });
        }
    }

    /// <summary>
    /// One mapping entry: a CMS property name and the library field it maps to, stored as a
    /// key/value pair in FieldMappings.
    /// </summary>
    public class MigrationField
    {
        public string CmsName { get; set; }
        public string CmpName { get; set; }
    }
    
    
    /// <summary>
    /// Request body for UpdateMigrationFields.
    /// </summary>
    public class MigrationFieldsDto
    {
        public IEnumerable<MigrationField> Fields { get; set; }
    }

    public class MigrationResultDto
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public IEnumerable<Common.MigrationResult.AssetMigrationResult> Log { get; set; }
    }

    /// <summary>
    /// Request body for Migrate. contentId is a content reference string parsed by Migrate, and
    /// folderId is passed on as the target library folder.
    /// </summary>
    public class MigrationDto
    {
        public string folderId { get; set; }
        public string contentId { get; set; }
        public bool descendants { get; set; }
        public bool moveNotUsedAssets { get; set; }
        public bool removeAssetAfterMove { get; set; }
        public bool keepFoldersStructure { get; set; }
        public bool matchAssetsByName { get; set; }
        public bool useExistingFolder { get; set; } = true; // setting default to true beacuse of inheritence migration
    }

    /// <summary>
    /// View model for Index.
    /// </summary>
    public class CmpPluginModel
    {
        public string ScheduledJobUrl { get; set; }
        public string EditUrl { get; set; }
    }
}
