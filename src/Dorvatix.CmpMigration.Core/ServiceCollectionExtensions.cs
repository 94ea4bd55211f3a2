/*
 * Registers the CMP uploader, folder manager and fields repository as singletons, so their caches
 * live as long as the container, and TryAdd keeps any earlier registration. Options are configured
 * only when a delegate is passed.
 */
using System;
using Dorvatix.Common;
using EPiServer.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Optimizely.Cmp.Client;

namespace Dorvatix.CmpMigration.Core;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCmpMigration(this IServiceCollection services, Action<MigrationOptions> cmpMigrationOptions = default)
    {
        services.AddCoreMigration();
        
        services.TryAddSingleton<CmpUploader>();
        services.TryAddSingleton<FolderManager>();
        services.TryAddSingleton<FieldsRepository>();

        if (cmpMigrationOptions is not null) services.Configure(cmpMigrationOptions);
        return services;
    }
}
