/*
 * Registers the migration services with the container. The uploader and info loader are transient,
 * so each consumer gets a new instance. Options are configured here only when a delegate is
 * passed. The module is added to the protected module list unless an item with the same name,
 * compared case-insensitively, already exists, so calling this twice adds no duplicate.
 */
using System;
using System.Linq;
using Dorvatix.CmpMigration.CmpIntegration;
using Dorvatix.Common;
using EPiServer.Shell.Modules;
using Microsoft.Extensions.DependencyInjection;

namespace Dorvatix.CmpMigration
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddCmpMigration(this IServiceCollection services,
            Action<CmpMigrationOptions> cmpMigrationOptions = null)
        {
            services.AddTransient<CmpUploader>();
            services.AddTransient<MigrationInfoLoader>();

            if (cmpMigrationOptions != null)
            {
                services.Configure(cmpMigrationOptions);
            }

            services.Configure<ProtectedModuleOptions>(pm =>
            {
                if (!pm.Items.Any(i => i.Name.Equals("Dorvatix.CmpMigration", StringComparison.OrdinalIgnoreCase)))
                {
                    pm.Items.Add(new ModuleDetails
                    {
                        Name = "Dorvatix.CmpMigration",
                        Assemblies = { typeof(ServiceCollectionExtensions).Assembly.GetName().Name }
                    });
                }
            });

            return services;
        }
    }
}
