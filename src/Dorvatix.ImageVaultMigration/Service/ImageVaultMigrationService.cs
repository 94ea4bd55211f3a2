/*
 * Runs one migration job at a time in two phases. When no CMS start node is given, every selected
 * asset of a vault goes to the item migrator with the shared Mappings dictionary. Then CMS pages
 * and blocks are scanned, and each language branch is passed to the registered property updaters
 * with those same mappings. Phase, progress counters, error text and the abort flag all live in
 * the shared MigrationResult, which a status reader can poll while the job runs. Changed content
 * is saved or published under a temporary principal, with recursion into block dependencies, and a
 * dry run saves nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.Data.Entity;
using EPiServer.DataAccess;
using EPiServer.Security;
using Dorvatix.Common;
using Dorvatix.ImageVaultMigration.Controllers;
using Dorvatix.ImageVaultMigration.PropertyUpdate;
using ImageVault.Common.Data;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dorvatix.ImageVaultMigration.Service
{
    /// <summary>
    /// Keeps no job state of its own: phase, counters, errors, the abort flag, scanned references
    /// and the Mappings dictionary are all read and written on the injected MigrationResult.
    /// </summary>
    public class ImageVaultMigrationService
    {
        private readonly ImageVaultMediaItemMigrator _imageVaultMediaItemMigrator;
        private readonly IImageVaultSdkWrapper _imageVaultSdkWrapper;
        private readonly MigrationResult _migrationResult;
        private readonly IContentRepository _contentRepository;
        private readonly DependenciesResolver _dependenciesResolver;
        private readonly MigrationServiceCms _migrationServiceCms;
        private readonly CmsItemsScanner _cmsItemsScanner;
        /// <summary>
        /// Every updater runs on each writable clone, in enumeration order, and their usages are
        /// pooled per content item.
        /// </summary>
        private readonly IEnumerable<IPropertyUpdater> _propertyUpdaters;
        private readonly IOptions<MigrationOptions> _migrationOptions;
        private readonly MigrationPrincipalContextFactory _migrationPrincipalContextFactory;
        private readonly ILogger<ImageVaultMigrationService> _logger;

        public ImageVaultMigrationService(
            ImageVaultMediaItemMigrator imageVaultMediaItemMigrator,
            IImageVaultSdkWrapper imageVaultSdkWrapper,
            MigrationResult migrationResult,
            IContentRepository contentRepository,
            DependenciesResolver dependenciesResolver,
            MigrationServiceCms migrationServiceCms,
            CmsItemsScanner cmsItemsScanner,
            IEnumerable<IPropertyUpdater> propertyUpdaters,
            IOptions<MigrationOptions> migrationOptions,
            MigrationPrincipalContextFactory migrationPrincipalContextFactory,
            ILogger<ImageVaultMigrationService> logger)
        {
            _imageVaultMediaItemMigrator = imageVaultMediaItemMigrator;
            _imageVaultSdkWrapper = imageVaultSdkWrapper;
            _migrationResult = migrationResult;
            _contentRepository = contentRepository;
            _dependenciesResolver = dependenciesResolver;
            _migrationServiceCms = migrationServiceCms;
            _cmsItemsScanner = cmsItemsScanner;
            _propertyUpdaters = propertyUpdaters;
            _migrationOptions = migrationOptions;
            _migrationPrincipalContextFactory = migrationPrincipalContextFactory;
            _logger = logger;
        }

        /// <summary>
        /// Runs synchronously to the end on the calling thread. Every exit path passes through the
        /// finally block that clears IsRunning, including the early returns for connection
        /// failures, an empty vault and nothing to do.
        /// </summary>
        internal void Migrate(MigrationSettings settings)
        {
            // IsRunning is checked and set under one lock, so two concurrent calls cannot both
            // start. The second call only logs and returns, and it leaves the running job's state
            // alone.
            lock (_migrationResult.Lock)
            {
                if (_migrationResult.IsRunning)
                {
                    _logger.LogError(
                        $"{_migrationResult.JobId} There is already an import running");

                    return;
                }

                _migrationResult.IsRunning = true;
            }

            try
            {
                // Clears the abort flag so that a request made before this job began does not stop
                // it.
                _migrationResult.Aborted = false;

                var sw = Stopwatch
                    .StartNew();

                _logger.LogInformation(
                    $"{_migrationResult.JobId} - " +
                    $"Starting a new migration job with settings = " +
                    $"{System.Text.Json.JsonSerializer.Serialize(settings)}");

                _migrationResult.Reset();

                _migrationResult.TargetType = settings.TargetType.ToString();

                IList<Vault> vaults;

                // Vaults are loaded once and passed to every item migration and updater call. Only
                // a WebException gets a specific message here; any other failure falls to the
                // outer catch, which records ex.Message instead.
                try
                {
                    vaults = _imageVaultSdkWrapper.GetVaults();
                }
                catch (System.Net.WebException webEx)
                {
                    _logger.LogError(webEx,
                        $"{_migrationResult.JobId} - Failed to connect to ImageVault. The service may be down or unreachable.");

                    _migrationResult.ErrorMessage = "Failed to connect to ImageVault. Please check if the service is running and accessible.";
                    _migrationResult.MigrationPhase = MigrationPhase.Completed;

                    return;
                }

                _migrationResult.MigrationPhase = MigrationPhase.Assessment;

                // This runs before either branch, so it happens even when the job migrates no
                // files.
                _migrationServiceCms.PopulateTargetFolderItems(settings.FolderId);

                // A CMS start node selects property-only mode. The vault is not read, and the
                // updaters work with whatever the Mappings dictionary holds at this point.
                if (settings.MigrateFromCMSNode == null)
                {
                    // With neither a start node nor a vault there is nothing to do. The phase is
                    // still set to Completed so that a status reader sees the job end.
                    if (settings.VaultId == null)
                    {
                        _migrationResult.MigrationPhase = MigrationPhase.Completed;
                        sw.Stop();

                        _logger.LogInformation(
                            $"{_migrationResult.JobId} - " +
                            $"Finished migration job (nothing to do) in {sw.Elapsed.TotalSeconds:F2}s");

                        return;
                    }

                    _logger.LogInformation(
                        $"{_migrationResult.JobId} - Migrating all assets from vault {settings.VaultId}");

                    List<ImageVaultMedia> mediaItems;

                    try
                    {
                        // VaultId is non-null here because of the check above.
                        mediaItems = _imageVaultSdkWrapper
                            .GetMediaItems(settings.VaultId!.Value)
                            .ToList();
                    }
                    catch (System.Net.WebException webEx)
                    {
                        _logger.LogError(webEx,
                            $"{_migrationResult.JobId} - Failed to retrieve media items from ImageVault vault {settings.VaultId}. The connection timed out.");

                        _migrationResult.ErrorMessage = $"Failed to retrieve media items from vault {settings.VaultId}. The connection to ImageVault timed out. Please check your connection and try again.";
                        _migrationResult.MigrationPhase = MigrationPhase.Completed;

                        return;
                    }

                    _logger.LogInformation(
                        $"{_migrationResult.JobId} - " +
                        $"Found {mediaItems.Count} items in vault {settings.VaultId}");

                    // An empty vault ends the job before the property phase, so no CMS content is
                    // scanned.
                    if (mediaItems.Count == 0)
                    {
                        _migrationResult.MigrationPhase = MigrationPhase.Completed;
                        sw.Stop();

                        _logger.LogInformation(
                            $"{_migrationResult.JobId} - " +
                            $"Finished migration job (empty vault) in {sw.Elapsed.TotalSeconds:F2}s");

                        return;
                    }

                    _migrationResult.MigrationPhase = MigrationPhase.FileMigration;

                    // user wants to only do a subset of the elements available in IV vault
                    if (settings.SelectedItemIds != null && settings.SelectedItemIds.Any())
                    {
                        // A null or empty SelectedItemIds means all items, and ids that are not in
                        // the vault are dropped. Example: a vault of 10 items with SelectedItemIds
                        // [3, 7, 99], where 3 and 7 exist, leaves 2 items, and the phase total
                        // becomes 2.
                        mediaItems = mediaItems
                            .Where(x => settings.SelectedItemIds.Contains(x.Id))
                            .ToList();
                    }

                    // The total is set after filtering, so it counts only the items that will be
                    // migrated.
                    _migrationResult.TotalItemsInCurrentMigrationPhase = mediaItems.Count;

                    foreach (ImageVaultMedia mediaItem in mediaItems)
                    {
                        // No try block surrounds this call, so an exception from one item ends the
                        // whole job through the outer catch.
                        _imageVaultMediaItemMigrator.MigrateItem(
                            settings.TargetType,
                            mediaItem.Id,
                            settings.FolderId,
                            _migrationResult.Mappings,
                            settings.MatchAssetsByName,
                            settings.DryRun,
                            hasMappedProperty: true,
                            vaults);
                    }
                }

                _migrationResult.MigrationPhase = MigrationPhase.UpdatingProperties;
                // The counter is reset because the same MigrationResult fields track progress for
                // each phase in turn.
                _migrationResult.ItemsScanned = 0;

                // settings.Recursive is forwarded unchanged, so the scanner decides whether
                // descendants of the start node are included.
                IList<ContentReference> contentReferences =
                    _cmsItemsScanner.GetItemsToScan(settings.MigrateFromCMSNode, settings.Recursive);

                _migrationResult.TotalItemsInCurrentMigrationPhase = contentReferences.Count;

                foreach (ContentReference contentReference in contentReferences)
                {
                    try
                    {
                        _logger.LogInformation(
                            $"{_migrationResult.JobId} - Processing content with contentLink = {contentReference}");

                        // Counted before any skip check, so skipped, missing and aborted
                        // references still advance progress and ItemsScanned reaches the total.
                        _migrationResult.ItemsScanned++;
                        if (contentReference.IsExternalProvider)
                        {
                            continue;
                        }

                        if (!_contentRepository.TryGet(contentReference, out IContent content))
                        {
                            _logger.LogWarning(
                                $"{_migrationResult.JobId} - Failed to load content with contentLink = {contentReference}");

                            continue;
                        }

                        // An abort does not break the loop. Each remaining reference is still
                        // loaded, counted and skipped, which lets ItemsScanned reach the total
                        // before the phase turns Completed.
                        if (content.IsDeleted || _migrationResult.Aborted)
                        {
                            continue;
                        }

                        // Only pages and blocks are processed; every other content type is left
                        // alone.
                        if (!(content is PageData) && !(content is BlockData))
                        {
                            continue;
                        }

                        // The root and the wastebasket are excluded even when they are loaded as
                        // pages.
                        if (content.ContentLink == ContentReference.RootPage ||
                            content.ContentLink == ContentReference.WasteBasket)
                        {
                            continue;
                        }

                        // get all language branches for content
                        List<IContent> languageBranches =
                            _contentRepository.GetLanguageBranches<IContent>(content.ContentLink).ToList();

                        // Verbose mode only inserts fixed pauses (50, 500 and 300 ms here, 300 ms
                        // per updater and after a save in ProcessContent). It changes no results.
                        if (_migrationOptions.Value.VerboseMode)
                        {
                            Thread.Sleep(50);
                        }

                        List<string> languageBranchesFound =
                            languageBranches.Select(x => x.LanguageBranch()).ToList();

                        if (languageBranchesFound.Any())
                        {
                            _logger.LogInformation(
                                $"{_migrationResult.JobId} - " +
                                $"Found the following language branches content with contentLink = {contentReference}, branches = {string.Join(", ", languageBranchesFound)}");
                        }

                        // Each language branch is processed as its own item. ProcessContent
                        // deduplicates by link and language, so a branch already reached as a
                        // dependency is skipped here.
                        foreach (IContent languageBranch in languageBranches)
                        {
                            ProcessContent(languageBranch, settings, _migrationResult.Mappings, vaults);

                            if (_migrationOptions.Value.VerboseMode)
                            {
                                Thread.Sleep(500);
                            }
                        }

                        if (_migrationOptions.Value.VerboseMode)
                        {
                            Thread.Sleep(300);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure for one reference is logged as a warning and the loop moves on
                        // to the next.
                        _logger.LogWarning(ex,
                            $"{_migrationResult.JobId} - Failed to process content with contentLink = {contentReference}");
                    }
                }

                // Reached when the scan finishes; an aborted job also ends here as Completed.
                _migrationResult.MigrationPhase = MigrationPhase.Completed;
                sw.Stop();

                _logger.LogInformation(
                    $"{_migrationResult.JobId} - " +
                    $"Finished migration job in {sw.Elapsed.TotalSeconds:F2}s (processed {_migrationResult.ProcessedImageVaultItemsCount})");
            }
            catch (Exception ex)
            {
                // Any unexpected exception ends the job as Completed, with its message exposed in
                // ErrorMessage. The exception is not rethrown.
                _logger.LogError(ex, $"{_migrationResult.JobId} - Unexpected error during migration");
                _migrationResult.ErrorMessage = $"Migration failed with an unexpected error: {ex.Message}";
                _migrationResult.MigrationPhase = MigrationPhase.Completed;
            }
            finally
            {
                // Runs on every exit, so a finished or failed job never blocks the next one.
                _migrationResult.IsRunning = false;
            }
        }

        /// <summary>
        /// Migrates one language version of a content item. It runs every property updater on a
        /// writable clone and saves or publishes the clone when something changed and this is not a
        /// dry run. It then recurses into block dependencies when IncludeDependencies is set.
        /// </summary>
        private void ProcessContent(
            IContent content,
            MigrationSettings settings,
            Dictionary<int, string> mappings,
            IList<Vault> vaults)
        {
            // The language forms the second half of the dedup key, so content without ILocalizable
            // is skipped.
            if (!(content is ILocalizable localizable))
            {
                _logger.LogWarning(
                    $"{_migrationResult.JobId} - ProcessContent content is not localizable {content.ContentLink}");

                return;
            }

            _logger.LogInformation(
                $"{_migrationResult.JobId} - ProcessContent content with contentLink = {content.ContentLink} " +
                $"language = {content.LanguageBranch()}");

            // check if we have already processed this content
            if (_migrationResult.ScannedContentReferences.Any(x =>
                    x.Key.Equals(content.ContentLink, true) && x.Value.Equals(localizable.Language)))
            {
                _logger.LogInformation(
                    $"{_migrationResult.JobId} - ProcessContent content already scanned, contentLink {content.ContentLink} " +
                    $"language = {content.LanguageBranch()}");

                return;
            }

            // The pair is recorded before any work, so a dependency cycle that leads back here
            // stops at the check above instead of recursing forever. ContentReference.Equals with
            // true ignores the version part, so two versions of the same item in the same language
            // count as one.
            _migrationResult.ScannedContentReferences.Add(
                new KeyValuePair<ContentReference, CultureInfo>(content.ContentLink,
                    localizable.Language));

            // The migration principal is active only while the updaters run and the save happens,
            // and it is restored when the using block ends, even on an exception. Each recursive
            // dependency call opens its own context.
            using (_migrationPrincipalContextFactory.Create())
            {
                // The updaters edit a writable clone, never the loaded instance.
                IContent writeableContent = (content as IReadOnly).CreateWritableClone() as IContent;
                if (writeableContent is IChangeTrackable changeTrackable)
                {
                    // Copies the configured SetChangedOnPublish choice onto content that tracks
                    // changes.
                    changeTrackable.SetChangedOnPublish = _migrationOptions.Value.SetChangedOnPublish;
                }

                bool update = false;

                // Usages from all updaters are pooled for this content so that a save error can be
                // stamped on every one of them.
                List<ImageVaultAssetUsage> usages = new();

                foreach (IPropertyUpdater propertyUpdater in _propertyUpdaters)
                {
                    PropertyUpdaterResult result =
                        propertyUpdater.UpdateProperties(writeableContent, mappings, settings, vaults);

                    usages.AddRange(result.Usages);
                    // The test covers all usages pooled so far, so once any updater reports a
                    // migrated property, update stays true. Example: updater A reports
                    // Success and updater B reports nothing; update is set after A and a
                    // save follows.
                    if (result.ForceUpdate || usages.Any(x => x.PropertyMigrationStatus is
                            PropertyMigrationStatus.Success or PropertyMigrationStatus.ManuallyMigrated or PropertyMigrationStatus.PropertyMigrated))
                    {
                        update = true;
                    }

                    if (_migrationOptions.Value.VerboseMode)
                    {
                        Thread.Sleep(300);
                    }
                }

                // In a dry run the updaters still run and report usages on the clone, but nothing
                // is saved.
                if (update && !settings.DryRun)
                {
                    try
                    {
                        SaveAction saveAction = SaveAction.Save;
                        if (_migrationOptions.Value.SkipValidation)
                        {
                            saveAction |= SaveAction.SkipValidation;
                        }

                        // The status is read from the clone. Content that is already published is
                        // published again; content with any other status is saved without being
                        // published.
                        if ((writeableContent as IVersionable)!.Status == VersionStatus.Published)
                        {
                            saveAction |= SaveAction.Publish; // publish the new content version
                        }
                        else
                        {
                            saveAction |= SaveAction.ForceCurrentVersion; // save into the current version
                        }

                        // AccessLevel.NoAccess asks the repository to require no access rights for
                        // this save.
                        _contentRepository.Save(writeableContent, saveAction, AccessLevel.NoAccess);

                        _logger.LogInformation(
                            $"{_migrationResult.JobId} - " +
                            $"ProcessContent Successfully saved content with contentLink = {content.ContentLink} " +
                            $"language = {content.LanguageBranch()}");

                        if (_migrationOptions.Value.VerboseMode)
                        {
                            Thread.Sleep(300);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"{_migrationResult.JobId} - Error saving {writeableContent.ContentLink}");

                        // A validation failure gets its own status, separate from other save
                        // errors. The exception is not rethrown, so dependency processing below
                        // still runs.
                        bool isValidationException = ex is System.ComponentModel.DataAnnotations.ValidationException;

                        foreach (ImageVaultAssetUsage usage in usages)
                        {
                            usage.ErrorMessage = ex.ToString();
                            usage.PropertyMigrationStatus = isValidationException
                                ? PropertyMigrationStatus.PropertyMigratedValidationError
                                : PropertyMigrationStatus.PropertyMigratedError;
                        }
                    }
                }
            }

            // Dependencies are processed whether or not this content changed, and on dry runs too.
            if (settings.IncludeDependencies)
            {
                foreach (ContentReference dependency in _dependenciesResolver
                    .GetLanguageAgnosticBlockDependencies(content))
                {
                    if (!_contentRepository.TryGet(dependency, out IContent dependencyContent))
                    {
                        _logger.LogWarning(
                            $"{_migrationResult.JobId} Did not find dependency with contentLink = {dependency}");

                        continue;
                    }

                    // Recursion follows the dependency chain, and the dedup check at the top
                    // limits each content and language pair to one pass.
                    ProcessContent(dependencyContent, settings, mappings, vaults);
                }
            }
        }
    }
}
