/*
 * Registers the ImageVault migration with dependency injection, for use during startup. It binds
 * the options, adds the ImageVault client, and registers the scanner, migrators and property
 * updaters. It also turns off content locking and adds the module to the protected modules. The
 * MigrationResult is shared as a singleton, while every other service is transient.
 */
using System;
using System.Linq;
using Dorvatix.ImageVaultMigration.Controllers;
using Dorvatix.ImageVaultMigration.PropertyUpdate;
using Dorvatix.ImageVaultMigration.Service;
using EPiServer.Core;
using EPiServer.Shell;
using EPiServer.Shell.Modules;
using ImageVault.Client.Configuration;
using ImageVault.Client.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Dorvatix.ImageVaultMigration
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddImageVaultMigration(this IServiceCollection services)
        {
            // Options come from the "Dorvatix:Migration:ImageVault" configuration section.
            services.AddOptions<ImageVaultMigrationOptions>().BindConfiguration("Dorvatix:Migration:ImageVault");
            services.AddImageVaultClient();
            services.AddTransient<ImageVaultPropertyScanner>();
            services.AddTransient<PropertyMatcher>();
            services.AddTransient<IImageVaultSdkWrapper, ImageVaultSdkWrapper>();
            services.AddTransient<MigrationServiceCms>();
            services.AddTransient<CmsPropertyUpdater>();
            services.AddTransient<DependenciesResolver>();
            services.AddTransient<ImageVaultMediaItemMigrator>();
            services.AddTransient<MigrationPrincipalContextFactory>();
            services.AddTransient<IImageVaultMigrationRenderingStrategy, OptionsBasedImageVaultMigrationRenderingStrategy>();
            services.AddTransient<ImageVaultMigrationService>();
            services.AddTransient<CmsItemsScanner>();
            // TryAddEnumerable skips an identical implementation that is already registered, so a
            // repeated call keeps one of each; resolving IEnumerable<IPropertyUpdater> yields
            // these five in this order.
            services.TryAddEnumerable(ServiceDescriptor.Transient<IPropertyUpdater, MediaReferencePropertyUpdater>());
            services.TryAddEnumerable(ServiceDescriptor.Transient<IPropertyUpdater, XHtmlPropertyUpdater>());
            services.TryAddEnumerable(ServiceDescriptor.Transient<IPropertyUpdater, ContentAreaPropertyUpdater>());
            services.TryAddEnumerable(ServiceDescriptor.Transient<IPropertyUpdater, BlockAsPropertyPropertyUpdater>());
            services.TryAddEnumerable(ServiceDescriptor.Transient<IPropertyUpdater, ListOfBlockAsPropertyUpdater>());

            // A single instance shared by all the transient services, so they all see the same job
            // state.
            services.AddSingleton<MigrationResult>();

            // Every resolved IContentLockEvaluator is replaced, so no content is ever reported as
            // locked.
            services.Intercept<IContentLockEvaluator>((locator, _) => new DisabledContentLockEvaluator());

            services.Configure<ProtectedModuleOptions>(
                pm =>
                {
                    // The case-insensitive name check keeps the module from being added twice.
                    if (!pm.Items.Any(
                            i =>
                                i.Name.Equals("Dorvatix.ImageVaultMigration", StringComparison.OrdinalIgnoreCase)))
                    {
                        pm.Items.Add(new ModuleDetails { Name = "Dorvatix.ImageVaultMigration" });
                    }
                });

            return services;
        }
    }

    /// <summary>
    /// Returns null for every content link, which means no lock.
    /// </summary>
    class DisabledContentLockEvaluator : IContentLockEvaluator
    {
        public ContentLock IsLocked(ContentReference contentLink)
        {
            return null;
        }
    }
}
